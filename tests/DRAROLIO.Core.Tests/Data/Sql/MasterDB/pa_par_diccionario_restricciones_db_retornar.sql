SELECT dicres_nombre, dicres_descripcion FROM par_diccionario_restricciones_db WHERE dicres_nombre = @dicres_nombre;
SELECT 0 AS [@NmbError];
