/*
 * Wraps a database error code and raw message, and derives a user-facing FriendlyMessage and an
 * IsInternal flag from a fixed code table. For code 547 it also looks up the constraint name found
 * in the message and may replace the friendly text with a stored description. The second
 * constructor runs the same logic and then attaches the query and its parameters.
 */
using System;
using System.Linq;

namespace DRAROLIO.Core.Data
{
    public class DatabaseException : Exception
    {
        /// <summary>
        /// Friendly texts per code; key 0 is the fallback for any code not listed.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, string> _messages = new System.Collections.Generic.Dictionary<int, string>()
        {
            { 0, "Ocurrió un error desconocido" },
            { 547, "No se puede eliminar el registro porque hay otros elementos que dependen de él" },
            { 2601, "No se puede crear el registro porque ya existe" },
            { 2627, "No se puede crear el registro porque ya existe otro con el mismo código" },
            { 20031, "El registro no existe, puede que haya sido eliminado previamente, por favor refresque la página" },
            { 23515, "No se puede eliminar el registro porque hay otros elementos que dependen de él" },
            { -999, "Los parametros que retornó el stored procedure no coinciden con los que se esperan" }
        };

        public int Code { get; set; }
        public string FriendlyMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, object> QueryParameters { get; set; }
        public string Query { get; set; }
        public string ForeignKey { get; set; }
        public bool MsgForeignEncontrado { get; set; }

        public bool IsInternal { get; set; }

        public DatabaseException(int code, string message) : base(message)
        {
            this.Code = code;
            this.FriendlyMessage = this._messages.ContainsKey(code) ? this._messages[code] : this._messages[0];
            // True for codes 0 and -999, or for any code not in the table. For example, 547 gives
            // false, while -1 or 99 give true.
            this.IsInternal = !(code != 0 && code != -999) || !this._messages.ContainsKey(code);
            // Only code 547 triggers the lookup, which can override the friendly text chosen
            // above.
            if (code == 547) this.GetMessageForeignKey(message);
            // -1 is not in the table, so the text first falls back to key 0 and is then replaced
            // by the raw message.
            if (code == -1) this.FriendlyMessage = message;
        }

        public DatabaseException(int code, string message, string query, System.Collections.Generic.Dictionary<string, object> queryParameters)
            : this(code, message)
        {
            this.Query = query;
            this.QueryParameters = queryParameters;
        }

        private void GetMessageForeignKey(string msg)
        {
            // For example, this matches "FK_pedido_cliente" in the message; only the first match
            // is used.
            string sPattern = @"FK_.[^\s]\w+";
            var matches = System.Text.RegularExpressions.Regex.Matches(msg, sPattern);
            if (matches.Count > 0)
            {
                // Any failure in the lookup is swallowed, leaving the generic 547 text and
                // MsgForeignEncontrado false.
                try
                {
                    var fk = matches[0].Value;
                    this.ForeignKey = fk;
                    var parameters = new System.Collections.Generic.Dictionary<string, object>() { { "dicres_nombre", fk } };
                    // Runs the stored procedure against the MasterDB connection with the
                    // constraint name and reads only the first row.
                    var row = new DataAccess(Config.GetConnectionString("MasterDB")).ExecuteQuery<dynamic>("pa_par_diccionario_restricciones_db_retornar", parameters).FirstOrDefault();
                    if (!(row == null) && !string.IsNullOrEmpty(row.dicres_descripcion))
                    {
                        this.FriendlyMessage = row.dicres_descripcion;
                        this.MsgForeignEncontrado = true;
                    }
                }
                catch
                {
                }
            }
        }
    }
}
