/*
 * Runs DataAccess against seeded tables and procedures, checking SQL text and procedure calls,
 * mapping of rows to classes, paging totals, DataTable filling, translation of errors into
 * DatabaseException and deadlock retries. Each test gets a fresh DataAccess from Colegio, which
 * loads the default test settings first, and passes parameters as name/value pairs built by Args.
 * Inserts use a random code from NewCode so that repeated runs don't clash on existing codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DRAROLIO.Core.Data;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    /// <summary>
    /// DataAccess against the SQL Server stand-in that test.sh starts; the catalogs and procedures
    /// are in Data/Sql (Colegio for the calls, MasterDB for the constraint dictionary).
    /// </summary>
    public class DataAccessTests
    {
        /// <summary>
        /// Property names equal the column names, which is how rows map onto them; the
        /// _additionalProperties read by ExecuteQueryExtended come from BaseViewModel.
        /// </summary>
        public class Alumno : BaseViewModel
        {
            public int alu_id { get; set; }
            public string alu_codigo { get; set; }
            public string alu_nombre { get; set; }
            public decimal? alu_saldo { get; set; }
        }

        public class Curso : BaseViewModel
        {
            public int cur_id { get; set; }
            public string cur_nombre { get; set; }
        }

        private static DataAccess Colegio()
        {
            TestSettings.Apply();
            return new DataAccess(Config.GetConnectionString("MasterDB"), "Colegio");
        }

        /// <summary>
        /// Names and values alternate, and names carry no @; an odd count makes pairs[i + 1] run
        /// past the end.
        /// </summary>
        private static Dictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
            return args;
        }

        /// <summary>
        /// Twelve hex characters of a new GUID, so inserted codes don't repeat across runs.
        /// </summary>
        private static string NewCode() => Guid.NewGuid().ToString("N").Substring(0, 12);

        [Fact]
        public void Execute_ReturnsTheReturnValue()
        {
            var db = Colegio();
            var code = NewCode();
            // The final SELECT names its column @RETURN and Execute hands that value back; the
            // query below shows it is the new row's id.
            var id = db.Execute("INSERT INTO alumno (alu_codigo, alu_nombre) VALUES (@codigo, @nombre); SELECT last_insert_rowid() AS [@RETURN];",
                Args("codigo", code, "nombre", "Eva"));
            Assert.Equal(code, db.Query<Alumno>("SELECT alu_codigo FROM alumno WHERE alu_id = @id", Args("id", id)).Single().alu_codigo);
        }

        [Fact]
        public async Task Query_And_QueryAsync_MapParametersAndRowsToTheClass()
        {
            var db = Colegio();
            const string sql = "SELECT alu_id, alu_codigo, alu_nombre, alu_saldo FROM alumno WHERE alu_codigo = @codigo AND alu_saldo > @minimo";
            var row = db.Query<Alumno>(sql, Args("codigo", "A001", "minimo", 100m)).Single();
            Assert.Equal(new object[] { 1, "Ana Pérez", 150.5m }, new object[] { row.alu_id, row.alu_nombre, row.alu_saldo });
            Assert.Empty(await db.QueryAsync<Alumno>(sql, Args("codigo", "A001", "minimo", 200m)));
        }

        [Fact]
        public async Task PagedCalls_ReadTotalCountFromTheFirstRow()
        {
            var db = Colegio();
            // The paging overload supplies @PageIndex and @PageSize: index 1 and size 2 give LIMIT
            // 2 OFFSET 2, so ids 3 and 4 of five, while total_count on the first row gives 5.
            var page = db.Query<Curso>("SELECT cur_id, cur_nombre, COUNT(*) OVER () AS total_count FROM curso ORDER BY cur_id LIMIT @PageSize OFFSET @PageIndex * @PageSize",
                Args(), 1, 2, out int total);
            Assert.Equal(new[] { 3, 4 }, page.Select(c => c.cur_id));
            Assert.Equal(5, total);

            db.ExecuteQuery<Curso>("pa_curso_listar", Args(), 2, 2, out total);
            Assert.Equal(5, total);
            // The async form returns the page and the total as a tuple: size 3 from index 0 gives
            // three rows, and the total is still 5.
            var (rows, count) = await db.ExecuteQueryAsync<Curso>("pa_curso_listar", Args(), 0, 3);
            Assert.Equal(new object[] { 3, 5 }, new object[] { rows.Count, count });
        }

        [Fact]
        public void QueryScript_And_QueryDataTable_FillADataTable()
        {
            var db = Colegio();
            var table = db.QueryScript("SELECT alu_nombre, alu_saldo FROM alumno WHERE alu_codigo = @codigo", Args("codigo", "A001"));
            Assert.Equal("Ana Pérez", table.Rows[0]["alu_nombre"]);
            Assert.Equal(150.5m, table.Rows[0]["alu_saldo"]);
            // A statement with no result set gives null rather than an empty table.
            Assert.Null(db.QueryScript("UPDATE curso SET cur_nombre = cur_nombre WHERE cur_id = @id", Args("id", 1)));

            table = db.QueryDataTable("pa_alumno_consultar", Args("alu_codigo", "A002"));
            Assert.Equal("Luis Gómez", table.Rows.Cast<System.Data.DataRow>().Single()["alu_nombre"]);
        }

        [Fact]
        public void ExecuteQueryExtended_KeepsUnknownColumnsWithTheirType()
        {
            // Columns with no matching property, here alu_nacimiento and alu_activo, go into
            // _additionalProperties as a pair of the column type and the value.
            var row = Colegio().ExecuteQueryExtended<Alumno>("pa_alumno_consultar", Args("alu_codigo", "A001")).Single();
            Assert.Equal(150.5m, row.alu_saldo);
            Assert.Equal(Tuple.Create(typeof(DateTime), (object)new DateTime(2010, 3, 15)), row._additionalProperties["alu_nacimiento"]);
            Assert.Equal(typeof(bool), row._additionalProperties["alu_activo"].Item1);
        }

        [Fact]
        public async Task ErrorOutput_RaisesDatabaseExceptionWithTheFriendlyText_UnlessNotSent()
        {
            var db = Colegio();
            var taken = Args("alu_codigo", "A002", "alu_nombre", "Otro", "alu_saldo", 1m);
            // Saving a code that already exists raises 2627; the exception keeps the server text
            // as Message and adds the friendly text.
            var e = Assert.Throws<DatabaseException>(() => db.ExecuteQuery<Alumno>("pa_alumno_guardar", taken));
            Assert.Equal(2627, e.Code);
            Assert.Equal("No se puede crear el registro porque ya existe otro con el mismo código", e.FriendlyMessage);
            Assert.StartsWith("Violation of UNIQUE KEY", e.Message);
            e = await Assert.ThrowsAsync<DatabaseException>(() => db.ExecuteQueryAsync<Alumno>("pa_alumno_guardar", taken));
            Assert.Equal(2627, e.Code);

            // With sendErrorParams false the same call does not throw and returns the row that
            // already holds that code.
            Assert.Equal("Luis Gómez", db.ExecuteQuery<Alumno>("pa_alumno_guardar", taken, sendErrorParams: false).Single().alu_nombre);
        }

        [Fact]
        public async Task ExecuteNonQuery_ReturnsTheReturnValue()
        {
            var db = Colegio();
            var code = NewCode();
            int id = db.ExecuteNonQuery("pa_alumno_guardar", Args("alu_codigo", code, "alu_nombre", "Nuevo", "alu_saldo", 12.75m));
            Assert.Equal(12.75m, db.Query<Alumno>("SELECT alu_saldo FROM alumno WHERE alu_id = @id", Args("id", id)).Single().alu_saldo);
            // Saving the same code again, with errors not sent, gives back the first call's id.
            Assert.Equal(id, await db.ExecuteNonQueryAsync("pa_alumno_guardar", Args("alu_codigo", code, "alu_nombre", "Nuevo", "alu_saldo", null), sendErrorParams: false));
        }

        [Fact]
        public void ExecuteQueryFormJson_ReturnsTheJsonOutput()
        {
            var json = Colegio().ExecuteQueryFormJson<object>("pa_alumno_json", Args("alu_id", 2));
            // The JSON comes back as text, so spacing, key order and accented characters must
            // match exactly.
            Assert.Equal("[{\"alu_id\":1,\"alu_nombre\":\"Ana Pérez\"},{\"alu_id\":2,\"alu_nombre\":\"Luis Gómez\"}]", json);
        }

        [Fact]
        public void Deadlock_IsRetriedUntilItSucceeds_AndThrownAfterMaxRetries()
        {
            var db = Colegio();
            // With fallos 2 the call is retried and returns 3, the attempt that succeeded.
            Assert.Equal(3, db.ExecuteQuery<int>("pa_intento_registrar", Args("clave", Guid.NewGuid(), "fallos", 2)).Single());

            var key = Guid.NewGuid();
            // A fresh key keeps this count apart; once the retries run out, 1205 is thrown and
            // intento holds 6, the first try plus five retries.
            var e = Assert.Throws<DatabaseException>(() => db.ExecuteQuery<int>("pa_intento_registrar", Args("clave", key, "fallos", 100)));
            Assert.Equal(1205, e.Code);
            Assert.Equal(6, db.Query<int>("SELECT int_numero FROM intento WHERE int_clave = @clave", Args("clave", key)).Single());
        }

        [Fact]
        public void ForeignKeyError_TakesItsFriendlyMessageFromTheMasterDictionary()
        {
            // Deleting a referenced row gives 547; the key name is taken from the message, and its
            // text is found in the master dictionary.
            var e = Assert.Throws<DatabaseException>(() => Colegio().ExecuteNonQuery("pa_alumno_eliminar", Args("alu_id", 1)));
            Assert.Equal(547, e.Code);
            Assert.Equal("FK_matricula_alumno", e.ForeignKey);
            Assert.True(e.MsgForeignEncontrado);
            Assert.Equal("No se puede eliminar el alumno porque tiene matrículas", e.FriendlyMessage);
        }

        [Fact]
        public void UnknownProcedure_GivesItsErrorNumber()
        {
            var e = Assert.Throws<DatabaseException>(() => Colegio().ExecuteQuery<Alumno>("pa_no_existe", Args()));
            Assert.Equal(2812, e.Code);
            Assert.True(e.IsInternal);
        }
    }
}
