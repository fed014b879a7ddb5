/*
 * Builds DatabaseException directly from error numbers and messages to check which codes get a
 * friendly text and which count as internal, including a foreign key error whose dictionary lookup
 * cannot connect.
 */
using System.Collections.Generic;
using DRAROLIO.Core.Data;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class DatabaseExceptionTests
    {
        [Fact]
        public void FriendlyMessageAndInternalFlag_FollowTheCode()
        {
            var duplicate = new DatabaseException(2627, "Violation of PRIMARY KEY constraint");
            Assert.Equal("No se puede crear el registro porque ya existe otro con el mismo código", duplicate.FriendlyMessage);
            Assert.False(duplicate.IsInternal);
            Assert.Equal("Violation of PRIMARY KEY constraint", duplicate.Message);

            // An unlisted code gets the generic text and is internal; -999 is internal too, while
            // -1 below uses its own message as the friendly text and still stays internal.
            var unknown = new DatabaseException(8152, "String or binary data would be truncated");
            Assert.Equal("Ocurrió un error desconocido", unknown.FriendlyMessage);
            Assert.True(unknown.IsInternal);
            Assert.True(new DatabaseException(-999, "x").IsInternal);

            var own = new DatabaseException(-1, "El periodo está cerrado");
            Assert.Equal("El periodo está cerrado", own.FriendlyMessage);
            Assert.True(own.IsInternal);
        }

        [Fact]
        public void ForeignKeyError_NamesTheKeyAndKeepsTheGenericMessageWhenNoDictionaryAnswers()
        {
            // The key's own text would come from the master database: here nothing answers.
            TestSettings.Apply(new Dictionary<string, string> { ["ConnectionStrings:MasterDB"] = "Data Source=127.0.0.1,9;Connect Timeout=2" });
            var e = new DatabaseException(547, "The DELETE statement conflicted with the REFERENCE constraint \"FK_usuario_sede\".");

            Assert.Equal("FK_usuario_sede", e.ForeignKey);
            Assert.Equal("No se puede eliminar el registro porque hay otros elementos que dependen de él", e.FriendlyMessage);
            Assert.False(e.MsgForeignEncontrado);
            Assert.False(e.IsInternal);
        }
    }
}
