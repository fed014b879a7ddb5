CREATE TABLE par_diccionario_restricciones_db (
    dicres_nombre NVARCHAR(128) PRIMARY KEY,
    dicres_descripcion NVARCHAR(500) NOT NULL
);
INSERT INTO par_diccionario_restricciones_db VALUES
    ('FK_matricula_alumno', 'No se puede eliminar el alumno porque tiene matrículas');
