SELECT 547 AS [@ERROR], 'The DELETE statement conflicted with the REFERENCE constraint "FK_matricula_alumno". The conflict occurred in database "Colegio", table "dbo.matricula", column ''alu_id''.' AS [@MESSAGE]
FROM matricula WHERE alu_id = @alu_id LIMIT 1;
DELETE FROM alumno WHERE alu_id = @alu_id;
