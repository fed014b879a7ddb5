SELECT alu_id, alu_nombre, alu_saldo, alu_activo, alu_nacimiento FROM alumno WHERE alu_codigo = @alu_codigo;
