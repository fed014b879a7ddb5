-- A taken code sets @NmbError and adds nothing; the student is returned either way, its id as the return value.
SELECT 2627 AS [@NmbError], 'Violation of UNIQUE KEY constraint ''UQ_alumno_codigo''. Cannot insert duplicate key.' AS [@MsgError]
FROM alumno WHERE alu_codigo = @alu_codigo;
INSERT INTO alumno (alu_codigo, alu_nombre, alu_saldo)
SELECT @alu_codigo, @alu_nombre, @alu_saldo WHERE NOT EXISTS (SELECT 1 FROM alumno WHERE alu_codigo = @alu_codigo);
SELECT alu_id, alu_codigo, alu_nombre, alu_saldo FROM alumno WHERE alu_codigo = @alu_codigo;
SELECT alu_id AS [@RETURN] FROM alumno WHERE alu_codigo = @alu_codigo;
