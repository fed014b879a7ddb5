-- Fails with a deadlock (1205) until the key has been tried more than @fallos times, then returns the count of tries.
INSERT OR IGNORE INTO intento VALUES (@clave, 0);
UPDATE intento SET int_numero = int_numero + 1 WHERE int_clave = @clave;
SELECT 1205 AS [@ERROR], 'Transaction (Process ID 61) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.' AS [@MESSAGE]
FROM intento WHERE int_clave = @clave AND int_numero <= @fallos;
SELECT int_numero FROM intento WHERE int_clave = @clave;
