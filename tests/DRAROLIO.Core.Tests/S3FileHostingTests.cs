/*
 * Exercises S3FileHostingService against an S3-compatible endpoint taken from configuration. The
 * tests cover name cleaning and clash renaming, reading, and existence checks. They also cover
 * copy, move and delete of objects and folders, signed and public URLs, and free-name lookup. Each
 * test first creates the bucket with its own AmazonS3Client built from the same settings. It then
 * works in a folder named from a new Guid, so tests share the bucket without touching each other's
 * keys. The direct client also writes one object with an explicit grant, outside the service.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Amazon.S3;
using Amazon.S3.Model;
using DRAROLIO.Core.IO;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class S3FileHostingTests
    {
        private const string Bucket = "drarolio-tests";
        private readonly S3FileHostingService service;
        private readonly AmazonS3Client s3;
        // Every test works in a folder of its own.
        private readonly string folder = "t" + Guid.NewGuid().ToString("N");

        public S3FileHostingTests()
        {
            TestSettings.Apply();
            // The bucket is made here, with the same endpoint and keys the service reads.
            s3 = new AmazonS3Client(Config.GetValue("S3", "AccessKey"), Config.GetValue("S3", "SecretAccessKey"),
                new AmazonS3Config { ServiceURL = Config.GetValue("S3", "ServiceUrl"), ForcePathStyle = true });
            s3.PutBucket(new PutBucketRequest { BucketName = Bucket });
            // The bucket is created before the service is built on it.
            service = new S3FileHostingService(Bucket);
        }

        /// <summary>
        /// UTF-8 bytes in a new stream for each save.
        /// </summary>
        private static Stream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        private string Read(string path)
        {
            // Disposing the reader also closes the stream the service returned.
            using (var reader = new StreamReader(service.GetFile(path))) return reader.ReadToEnd();
        }

        [Fact]
        public async Task SaveFile_CleansNameRenamesOnClashAndMarksPublic()
        {
            // The backslash becomes a slash, ñ becomes n and the space becomes an underscore: "Año
            // 1.txt" gives "Ano_1.txt".
            Assert.Equal($"{folder}/Ano_1.txt", service.SaveFile($"{folder}\\Año 1.txt", Text("one")));
            // With renameIfExists, a clash adds _0, then _1, before the extension.
            Assert.Equal($"{folder}/Ano_1_0.txt", service.SaveFile($"{folder}/Año 1.txt", Text("two"), renameIfExists: true));
            Assert.Equal($"{folder}/Ano_1_1.txt", await service.SaveFileAsync($"{folder}/Año 1.txt", Text("three"), renameIfExists: true));
            // With append there is no renaming: the object is replaced.
            Assert.Equal($"{folder}/Ano_1.txt", await service.SaveFileAsync($"{folder}/Año 1.txt", Text("four"), append: true, renameIfExists: true));

            var publicPath = service.SaveFile($"{folder}/pub.txt", Text("public"), isPublic: true);
            // A public save returns the key with a "?v=" hexadecimal suffix.
            Assert.Matches($"^{folder}/pub\\.txt\\?v=[0-9a-f]+$", publicPath);

            // The append save replaced Ano_1.txt's body; the renamed objects keep their own.
            Assert.Equal("four", Read($"{folder}/Ano_1.txt"));
            Assert.Equal("two", Read($"{folder}/Ano_1_0.txt"));
            using (var reader = new StreamReader(await service.GetFileAsync($"{folder}/Ano_1_1.txt")))
                Assert.Equal("three", reader.ReadToEnd());
            // A leading slash is accepted by Exists.
            Assert.True(service.Exists($"/{folder}/pub.txt"));
            Assert.True(await service.ExistsAsync($"{folder}/pub.txt"));
            Assert.False(service.Exists($"{folder}/none.txt"));
            Assert.False(await service.ExistsAsync($"{folder}/none.txt"));

            // A name with no folder part is a key of its own at the top of the bucket.
            Assert.Equal($"{folder}.txt", service.SaveFile($"{folder}.txt", Text("top"), renameIfExists: true));
            Assert.Equal("top", Read($"{folder}.txt"));
            service.Delete($"{folder}.txt");
            Assert.False(service.Exists($"{folder}.txt"));
        }

        [Fact]
        public async Task MoveCopyDelete_WorkOnObjects()
        {
            service.SaveFile($"{folder}/a.txt", Text("a"));
            service.SaveFile($"{folder}/b.txt", Text("b"));

            // Without renameIfExists the requested name comes back; with it, the clash gives
            // a_0.txt. The source stays in place.
            Assert.Equal($"{folder}/c/a.txt", service.Copy($"{folder}/a.txt", $"{folder}/c/a.txt"));
            Assert.Equal($"{folder}/c/a_0.txt", service.Copy($"{folder}/a.txt", $"{folder}/c/a.txt", renameIfExists: true));
            Assert.Equal("a", Read($"{folder}/c/a_0.txt"));
            Assert.True(service.Exists($"{folder}/a.txt"));

            Assert.Equal($"{folder}/m/a.txt", service.Move($"{folder}/a.txt", $"{folder}/m/a.txt"));
            Assert.False(service.Exists($"{folder}/a.txt"));
            Assert.Equal("a", Read($"{folder}/m/a.txt"));
            // A public move returns the versioned path, and GetUrl then equals the public URL.
            Assert.StartsWith($"{folder}/m/b.txt?v=", await service.MoveAsync($"{folder}/b.txt", $"{folder}/m/b.txt", isPublic: true));
            Assert.False(service.Exists($"{folder}/b.txt"));
            Assert.Equal(service.GetPublicUrl($"{folder}/m/b.txt"), service.GetUrl($"{folder}/m/b.txt"));

            service.Delete($"{folder}/m/a.txt");
            await service.DeleteAsync($"{folder}/m/b.txt");
            Assert.False(service.Exists($"{folder}/m/a.txt"));
            Assert.False(service.Exists($"{folder}/m/b.txt"));
        }

        [Fact]
        public async Task CopyFolder_CopiesFilesAndSubfoldersKeepingPublicFiles()
        {
            service.SaveFile($"{folder}/src/private.txt", Text("p"));
            service.SaveFile($"{folder}/src/public.txt", Text("q"), isPublic: true);
            service.SaveFile($"{folder}/src/sub/deep.txt", Text("d"));
            // ignoreNameSafe keeps the space instead of cleaning the name.
            Assert.Equal($"{folder}/src/Acta final.txt", service.SaveFile($"{folder}/src/Acta final.txt", Text("a"), ignoreNameSafe: true));
            // Read by one other account only: still private.
            s3.PutObject(new PutObjectRequest
            {
                BucketName = Bucket, Key = $"{folder}/src/shared.txt", ContentBody = "s",
                Grants = { new S3Grant { Grantee = new S3Grantee { CanonicalUser = "79a59df900b949e55d96a1e698fbacedfd6e09d98eacf8f8d5218e7cd47ef2be" }, Permission = S3Permission.READ } }
            });

            // Copies every object under the prefix, including sub/. Public read is kept only where
            // it was set; the object granted to one account stays private.
            await service.CopyFolder($"{folder}/src", $"{folder}/dst");

            Assert.Equal("p", Read($"{folder}/dst/private.txt"));
            Assert.Equal("q", Read($"{folder}/dst/public.txt"));
            Assert.Equal("d", Read($"{folder}/dst/sub/deep.txt"));
            Assert.Equal("a", Read($"{folder}/dst/Acta final.txt"));
            // A private object gets a signed URL, which differs from its public one.
            Assert.NotEqual(service.GetPublicUrl($"{folder}/dst/private.txt"), service.GetUrl($"{folder}/dst/private.txt"));
            Assert.NotEqual(service.GetPublicUrl($"{folder}/dst/shared.txt"), service.GetUrl($"{folder}/dst/shared.txt"));
            Assert.Equal(service.GetPublicUrl($"{folder}/dst/public.txt"), service.GetUrl($"{folder}/dst/public.txt"));
            Assert.True(service.Exists($"{folder}/src/sub/deep.txt"));
        }

        [Fact]
        public async Task FolderMembers_ListTestAndDeleteByPrefix()
        {
            service.SaveFile($"{folder}/f/one.txt", Text("1"));
            service.SaveFile($"{folder}/f/two.txt", Text("2"));
            service.SaveFile($"{folder}/f/sub/three.txt", Text("3"));
            service.SaveFile($"{folder}/fx/other.txt", Text("x"));

            // Only direct files are listed, so sub/three.txt is left out; leading and trailing
            // slashes are accepted.
            Assert.Equal(new[] { $"{folder}/f/one.txt", $"{folder}/f/two.txt" }, service.GetFilesFolder($"/{folder}/f/").OrderBy(k => k));
            // ExistsFolder accepts backslashes, and the prefix f is matched as a folder, not as
            // the start of fx.
            Assert.True(service.ExistsFolder($"{folder}\\f"));
            Assert.False(service.ExistsFolder($"{folder}/g"));

            // Deleting a folder removes nested keys too and leaves the sibling fx.
            service.DeleteFolder($"{folder}/f");
            Assert.False(service.ExistsFolder($"{folder}/f"));
            Assert.False(service.Exists($"{folder}/f/sub/three.txt"));
            Assert.True(service.ExistsFolder($"{folder}/fx"));

            await service.DeleteFolderAsync($"{folder}/fx");
            Assert.False(service.ExistsFolder($"{folder}/fx"));
        }

        [Fact]
        public void GetUrl_SignsPrivateObjectsAndGivesPublicOnesTheirUrl()
        {
            service.SaveFile($"{folder}/doc.txt", Text("secret"));
            service.SaveFile($"{folder}/open.txt", Text("open"), isPublic: true);

            var signed = service.GetUrl($"{folder}/doc.txt");
            // A private object's URL carries a signature and downloads its content.
            Assert.Contains("Signature", signed);
            using (var web = new WebClient())
            {
                Assert.Equal("secret", web.DownloadString(signed));
            }
            // A download is signed even for a public object, and asks for the cleaned name.
            var attachment = Uri.UnescapeDataString(service.GetUrl($"{folder}/open.txt", attachment: true, replaceFilename: "Informe año.txt"));
            Assert.Contains("Signature", attachment);
            // The download name is cleaned like a saved name: "Informe año.txt" gives
            // "Informe_ano.txt".
            Assert.Contains("response-content-disposition=attachment; filename=Informe_ano.txt", attachment);

            // A public object without attachment gets its plain public URL from the configured
            // base and the key.
            Assert.Equal($"https://cdn.files.example/{folder}/open.txt", service.GetUrl($"{folder}/open.txt"));
            // A missing object falls back to the public URL.
            Assert.Equal(service.GetPublicUrl($"{folder}/none.txt"), service.GetUrl($"{folder}/none.txt"));
        }

        [Fact]
        public async Task GetSafeFileName_CleansAndFindsAFreeName()
        {
            // With false only the cleaning applies.
            Assert.Equal("x/Ano_1.pdf", service.GetSafeFileName("x/Año 1.pdf", false));
            service.SaveFile($"{folder}/r.txt", Text("r"));
            service.SaveFile($"{folder}/r_0.txt", Text("r"));
            // With r.txt and r_0.txt taken, the first free name is r_1.txt; a free name comes back
            // unchanged.
            Assert.Equal($"{folder}/r_1.txt", service.GetSafeFileName($"{folder}/r.txt", true));
            Assert.Equal($"{folder}/r_1.txt", await service.GetSafeFileNameAsync($"{folder}/r.txt", true));
            Assert.Equal($"{folder}/free.txt", service.GetSafeFileName($"{folder}/free.txt", true));
        }
    }
}
