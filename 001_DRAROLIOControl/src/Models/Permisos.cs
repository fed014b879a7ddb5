/*
 * Plain record of strings, flags and an optional order, with no SQLite attributes and no
 * behaviour.
 */
namespace DRAROLIO.Control.Models
{
    public class Permisos
    {
        public string fun_codigoP { get; set; }
        public string fun_nombre { get; set; }
        public string fun_controlador { get; set; }
        public string fun_accion { get; set; }
        public string fun_area { get; set; }
        public string fun_grupo { get; set; }
        public string fun_valores_ruta { get; set; }
        public bool fun_menu { get; set; }
        public string fun_codigo_padre { get; set; }
        /// <summary>
        /// Nullable, so an entry may carry no order value, and code that sorts by it must handle
        /// null.
        /// </summary>
        public int? fun_orden { get; set; }
        public bool? fun_modal { get; set; }
        public string fun_descripcion { get; set; }
        public bool fun_favorito { get; set; }
    }
}
