/*
 * Tests MediaServices against the Media Services endpoint and the storage emulator. RunAsync
 * uploads a stream to an input asset named from the MD5 of the file path. It records a
 * MediaServicesJobInfo row in the MediaConversions table under the application id, then queues a
 * job. GetJob, GetUrls and DeleteAsync work by that key with the job-, input- and output-
 * prefixes. Assets reads the account's assets directly to check what RunAsync and DeleteAsync left
 * behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using DRAROLIO.Core.Azure;
using DRAROLIO.Core.Security.Encryption;
using Microsoft.Azure.Management.Media;
using Microsoft.Azure.Management.Media.Models;
using Microsoft.IdentityModel.Clients.ActiveDirectory;
using Microsoft.Rest;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class MediaServicesTests
    {
        static readonly byte[] Video = Encoding.ASCII.GetBytes("frames of a lesson");

        /// <summary>
        /// The key is the MD5 of the path, so a new Guid in every path keeps the tests' assets and
        /// rows apart.
        /// </summary>
        static string NewPath() => $"videos/{Guid.NewGuid():N}/lesson.mp4";

        static async Task<string> RunAsync(MediaServices media, string path)
        {
            using (var file = new MemoryStream(Video))
                return await media.RunAsync(file, "app-1", path, 7);
        }

        /// <summary>
        /// Rows are looked up by the application id app-1 and the job key.
        /// </summary>
        static Task<MediaServicesJobInfo> RowAsync(string key) =>
            new TableStorage("UseDevelopmentStorage=true", "MediaConversions").GetRow<MediaServicesJobInfo>("app-1", key);

        /// <summary>The account's assets, read straight from the Media Services stand-in.</summary>
        static AssetsOperations Assets() =>
            new AzureMediaServicesClient(new Uri("https://management.azure.com/"), new TokenCredentials("test"))
            { SubscriptionId = TestSettings.Defaults["Azure.Subscription"] }.Assets;

        [Fact]
        public async Task RunAsync_UploadsTheFileAndLeavesTheJobQueued()
        {
            TestSettings.Apply();
            string path = NewPath();

            string key = await RunAsync(new MediaServices(), path);

            // The key depends only on the path, so running the same path again yields the same
            // key.
            Assert.Equal(CryptographyHelper.GetMd5Hash(path), key);
            var row = await RowAsync(key);
            Assert.Equal((JobState.Queued, 7, path), (row.Status, row.FileId, row.FilePath));
            // A read-write SAS on the input asset's container, valid for five minutes, lets the
            // test download the blob named after the file.
            var sas = await Assets().ListContainerSasAsync("media", "drarolio", "input-" + key, AssetContainerPermission.ReadWrite, DateTime.UtcNow.AddMinutes(5));
            var blob = new BlobContainerClient(new Uri(sas.AssetContainerSasUrls[0])).GetBlobClient("lesson.mp4");
            Assert.Equal(Video, (await blob.DownloadContentAsync()).Value.Content.ToArray());

            // The same path again replaces the uploaded file and queues a new job.
            Assert.Equal(key, await RunAsync(new MediaServices(), path));
            Assert.Equal(JobState.Queued, (await RowAsync(key)).Status);
        }

        [Fact]
        public async Task RunAsync_RefusedClientSecret_LeavesTheRowInError()
        {
            // With a refused secret RunAsync still returns the key instead of throwing, and
            // records the Error state and the message in the row.
            TestSettings.Apply(new Dictionary<string, string> { ["Azure.ClientSecret"] = "wrong-secret" });
            // A token that the right secret got in an earlier test would still be served.
            TokenCache.DefaultShared.Clear();
            string path = NewPath();

            string key = await RunAsync(new MediaServices(), path);

            var row = await RowAsync(key);
            Assert.Equal((JobState.Error, path), (row.Status, row.FilePath));
            Assert.Contains("Invalid client secret", row.Message);
        }

        [Fact]
        public async Task GetJob_ReadsTheSubmittedJobUnderTheTransform()
        {
            TestSettings.Apply();
            var media = new MediaServices();
            string key = await RunAsync(media, NewPath());

            // The job is named job- followed by the key, and its input and output assets carry the
            // same key.
            Job job = await media.GetJob("job-" + key);

            Assert.Equal("job-" + key, job.Name);
            Assert.Equal("input-" + key, ((JobInputAsset)job.Input).AssetName);
            Assert.Equal("output-" + key, ((JobOutputAsset)Assert.Single(job.Outputs)).AssetName);
        }

        [Fact]
        public async Task GetUrls_GivesStreamAndDownloadUrlsOnTheCdn_AgainOnALaterCall()
        {
            TestSettings.Apply();
            var media = new MediaServices();
            string key = await RunAsync(media, NewPath());
            Job job;
            // Polls until the job leaves Queued and Processing, so that GetUrls reads a finished
            // job.
            do job = await media.GetJob("job-" + key);
            while (job.State == JobState.Queued || job.State == JobState.Processing);

            var urls = await media.GetUrls(key);

            Assert.Contains(urls, u => u.Item1 == "stream" && u.Item2.StartsWith("https://cdn.localhost/"));
            Assert.Contains(urls, u => u.Item1 == "download" && u.Item2.StartsWith("https://cdn.localhost/") && u.Item2.EndsWith("/lesson.mp4"));
            // A second call returns equal urls, compared tuple by tuple.
            Assert.Equal(urls, await media.GetUrls(key));
        }

        [Fact]
        public async Task DeleteAsync_RemovesTheOutputAssetOnly()
        {
            TestSettings.Apply();
            var media = new MediaServices();
            string key = await RunAsync(media, NewPath());

            await media.DeleteAsync(key);

            // After DeleteAsync the output asset is gone, while the uploaded input asset remains.
            Assert.Null(await Assets().GetAsync("media", "drarolio", "output-" + key));
            Assert.NotNull(await Assets().GetAsync("media", "drarolio", "input-" + key));
        }
    }
}
