SELECT cur_id, cur_nombre, COUNT(*) OVER () AS total_count FROM curso
ORDER BY cur_id LIMIT @PageSize OFFSET @PageIndex * @PageSize;
