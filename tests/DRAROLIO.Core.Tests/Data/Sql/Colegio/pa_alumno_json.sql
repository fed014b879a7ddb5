SELECT json_group_array(json_object('alu_id', alu_id, 'alu_nombre', alu_nombre)) AS [@JsonResult]
FROM (SELECT alu_id, alu_nombre FROM alumno WHERE alu_id <= @alu_id ORDER BY alu_id);
