CREATE TABLE curso (cur_id INT PRIMARY KEY, cur_nombre NVARCHAR(50) NOT NULL);
INSERT INTO curso VALUES (1, 'Primero'), (2, 'Segundo'), (3, 'Tercero'), (4, 'Cuarto'), (5, 'Quinto');

CREATE TABLE alumno (
    alu_id INTEGER PRIMARY KEY,
    alu_codigo NVARCHAR(20) NOT NULL UNIQUE,
    alu_nombre NVARCHAR(100) NOT NULL,
    alu_saldo DECIMAL(12, 2),
    alu_activo BIT NOT NULL DEFAULT 1,
    alu_nacimiento DATETIME
);
INSERT INTO alumno VALUES (1, 'A001', 'Ana Pérez', 150.5, 1, '2010-03-15 00:00:00'), (2, 'A002', 'Luis Gómez', NULL, 1, NULL);

CREATE TABLE matricula (
    alu_id INT NOT NULL REFERENCES alumno (alu_id),
    cur_id INT NOT NULL REFERENCES curso (cur_id)
);
INSERT INTO matricula VALUES (1, 3);

CREATE TABLE intento (int_clave UNIQUEIDENTIFIER PRIMARY KEY, int_numero INT NOT NULL);
