/*
 * Base class adding two properties that SQLite.Net never maps to table columns.
 */
namespace DRAROLIO.Control.Models
{
    public class BaseModel
    {
        [SQLite.Net.Attributes.Ignore]
        public string tipo_modificacion { get; set; }
        [SQLite.Net.Attributes.Ignore]
        public long? version { get; set; }
    }
}
