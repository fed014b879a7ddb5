/*
 * Exercises FileSystemHostingService rooted in a fresh temporary folder that each test instance
 * makes and Dispose deletes. Paths are relative with forward slashes. The first test walks save,
 * append, read, copy, move, folder copy and delete, and checks that paths climbing above the root
 * are refused. The second checks how GetSafeFileName cleans a name and steps a numeric suffix past
 * files already stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using DRAROLIO.Core.IO;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class FileSystemHostingTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so the new Guid gives every test its own
        /// root.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "drarolio-files-" + Guid.NewGuid().ToString("N"));
        private readonly FileSystemHostingService files;

        public FileSystemHostingTests()
        {
            files = new FileSystemHostingService(root);
        }

        public void Dispose()
        {
            // The recursive delete removes everything a test stored, and the check covers a test
            // that never made the root.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        private static MemoryStream Text(string value) => new MemoryStream(Encoding.UTF8.GetBytes(value));

        private string Read(string path)
        {
            // The using disposes the stream from GetFile, so the file is released before the next
            // step copies, moves or deletes it.
            using (var reader = new StreamReader(files.GetFile(path))) return reader.ReadToEnd();
        }

        [Fact]
        public void FilesAndFolders_AreSavedReadCopiedMovedAndDeletedUnderTheRoot()
        {
            Assert.Equal("docs/a.txt", files.SaveFile("docs/a.txt", Text("uno")));
            files.SaveFile("docs/a.txt", Text(" dos"), append: true);
            files.SaveFile("docs/sub/b.txt", Text("tres"));
            Assert.Equal("uno dos", Read("docs/a.txt"));
            Assert.True(File.Exists(Path.Combine(root, "docs", "sub", "b.txt")));

            // Two readers share a stored file.
            using (var first = files.GetFile("docs/a.txt"))
                Assert.Equal("uno dos", Read("docs/a.txt"));

            files.Copy("docs/a.txt", "docs/c.txt");
            files.Move("docs/c.txt", "docs/d.txt");
            Assert.False(files.Exists("docs/c.txt"));
            // GetFilesFolder returns root-relative paths in no set order, so they are sorted.
            // c.txt is absent because the move took it to d.txt.
            Assert.Equal(new[] { "docs/a.txt", "docs/d.txt" }, files.GetFilesFolder("docs/").OrderBy(f => f));
            // A new destination folder is made for a copy or a move.
            files.Copy("docs/a.txt", "otros/x/a.txt");
            files.Move("otros/x/a.txt", "movidos/y/a.txt");
            Assert.Equal("uno dos", Read("movidos/y/a.txt"));

            // CopyFolder and DeleteFolderAsync return tasks, and they are waited on synchronously
            // here.
            files.CopyFolder("docs", "backup").GetAwaiter().GetResult();
            Assert.Equal("tres", Read("backup/sub/b.txt"));
            Assert.Equal("uno dos", Read("backup/d.txt"));

            files.DeleteFolderAsync("docs").GetAwaiter().GetResult();
            Assert.False(files.ExistsFolder("docs"));
            Assert.True(files.ExistsFolder("backup/sub"));
            // Deleting a folder that no longer exists must not throw.
            files.DeleteFolder("docs");
            files.Delete("backup/d.txt");
            Assert.False(files.Exists("backup/d.txt"));

            // "../outside.txt" resolves outside the root, so the service throws
            // UnauthorizedAccessException instead of writing there.
            Assert.Throws<UnauthorizedAccessException>(() => files.SaveFile("../outside.txt", Text("x")));
            Assert.Throws<UnauthorizedAccessException>(() => files.DeleteFolder(".."));
        }

        [Fact]
        public void GetSafeFileName_CleansTheNameAndPicksAFreeOne()
        {
            // With false the name is only cleaned. The ñ loses its mark and the space becomes an
            // underscore, and the folder part is kept.
            Assert.Equal("x/Ano_1.pdf", files.GetSafeFileName("x/Año 1.pdf", false));
            files.SaveFile("x/Ano_1.pdf", Text("1"));
            files.SaveFile("x/Ano_1_0.pdf", Text("2"));

            // With true, and both Ano_1.pdf and Ano_1_0.pdf already stored, the suffix counts up
            // from 0 to the first free name, here _1.
            Assert.Equal("x/Ano_1_1.pdf", files.GetSafeFileName("x/Año 1.pdf", true));
        }
    }
}
