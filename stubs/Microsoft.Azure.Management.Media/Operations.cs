// Stand-in for Microsoft.Azure.Management.Media's operation groups: each call is signed by the
// client's credentials, then answered from the account's memory and its containers on the local
// storage emulator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Microsoft.Azure.Management.Media.Models;

namespace Microsoft.Azure.Management.Media
{
    public class TransformsOperations
    {
        readonly AzureMediaServicesClient client;

        internal TransformsOperations(AzureMediaServicesClient client) => this.client = client;

        /// <summary>Returns null when the transform does not exist.</summary>
        public async Task<Transform> GetAsync(string resourceGroupName, string accountName, string transformName)
        {
            var account = await client.SignAsync(HttpMethod.Get, resourceGroupName, accountName, "transforms/" + transformName).ConfigureAwait(false);
            lock (account) return account.Transforms.TryGetValue(transformName, out var transform) ? transform : null;
        }

        public async Task<Transform> CreateOrUpdateAsync(string resourceGroupName, string accountName, string transformName, IList<TransformOutput> outputs, string description = null)
        {
            var account = await client.SignAsync(HttpMethod.Put, resourceGroupName, accountName, "transforms/" + transformName).ConfigureAwait(false);
            var transform = new Transform { Name = transformName, Outputs = outputs };
            lock (account) account.Transforms[transformName] = transform;
            return transform;
        }
    }

    public class AssetsOperations
    {
        readonly AzureMediaServicesClient client;

        internal AssetsOperations(AzureMediaServicesClient client) => this.client = client;

        /// <summary>Creating an asset creates its container; an existing asset is returned as it is.</summary>
        public async Task<Asset> CreateOrUpdateAsync(string resourceGroupName, string accountName, string assetName, Asset parameters)
        {
            var account = await client.SignAsync(HttpMethod.Put, resourceGroupName, accountName, "assets/" + assetName).ConfigureAwait(false);
            Asset asset;
            lock (account)
            {
                // The parameters are ignored here, and the container name is always generated; the
                // service can take the container name from the given asset.
                if (!account.Assets.TryGetValue(assetName, out asset))
                    account.Assets[assetName] = asset = new Asset { Name = assetName, Container = "asset-" + Guid.NewGuid().ToString("N") };
            }
            await MediaAccount.Storage.GetBlobContainerClient(asset.Container).CreateIfNotExistsAsync().ConfigureAwait(false);
            return asset;
        }

        /// <summary>Returns null when the asset does not exist.</summary>
        public async Task<Asset> GetAsync(string resourceGroupName, string accountName, string assetName)
        {
            var account = await client.SignAsync(HttpMethod.Get, resourceGroupName, accountName, "assets/" + assetName).ConfigureAwait(false);
            lock (account) return account.Assets.TryGetValue(assetName, out var asset) ? asset : null;
        }

        /// <summary>A SAS URL to the asset's container: read and list, and write for ReadWrite.</summary>
        public async Task<AssetContainerSas> ListContainerSasAsync(string resourceGroupName, string accountName, string assetName, string permissions = null, DateTime? expiryTime = null)
        {
            var account = await client.SignAsync(HttpMethod.Post, resourceGroupName, accountName, $"assets/{assetName}/listContainerSas").ConfigureAwait(false);
            Asset asset;
            lock (account) asset = MediaAccount.Find(account.Assets, assetName);

            var rights = BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List;
            // Any other value, ReadWriteDelete among them, gives read and list only here; the
            // service adds delete rights for ReadWriteDelete.
            if (permissions == AssetContainerPermission.ReadWrite)
                rights |= BlobContainerSasPermissions.Write;
            var url = MediaAccount.Storage.GetBlobContainerClient(asset.Container).GenerateSasUri(rights, expiryTime ?? DateTime.UtcNow.AddHours(1));
            // The service returns one URL for each storage account key, so there are usually two;
            // this stub always returns one.
            return new AssetContainerSas { AssetContainerSasUrls = new List<string> { url.ToString() } };
        }

        /// <summary>Removes the asset and its container; a missing asset is no failure.</summary>
        public async Task DeleteAsync(string resourceGroupName, string accountName, string assetName)
        {
            var account = await client.SignAsync(HttpMethod.Delete, resourceGroupName, accountName, "assets/" + assetName).ConfigureAwait(false);
            Asset asset;
            lock (account)
            {
                if (account.Assets.TryGetValue(assetName, out asset))
                    account.Assets.Remove(assetName);
            }
            if (asset != null)
                await MediaAccount.Storage.GetBlobContainerClient(asset.Container).DeleteIfExistsAsync().ConfigureAwait(false);
        }
    }

    public class JobsOperations
    {
        readonly AzureMediaServicesClient client;

        internal JobsOperations(AzureMediaServicesClient client) => this.client = client;

        public async Task<Job> CreateAsync(string resourceGroupName, string accountName, string transformName, string jobName, Job parameters)
        {
            var account = await client.SignAsync(HttpMethod.Put, resourceGroupName, accountName, $"transforms/{transformName}/jobs/{jobName}").ConfigureAwait(false);
            // The transform is not looked up, so a job under a transform that was never created is
            // accepted; the service refuses such a job.
            var job = new Job { Name = jobName, Input = parameters.Input, Outputs = parameters.Outputs, State = JobState.Queued };
            lock (account) account.Jobs[transformName + "/" + jobName] = job;
            return Snapshot(job);
        }

        /// <summary>
        /// Returns null when the job does not exist. Each read moves the job one step on, from
        /// Queued through Processing to Finished; finishing copies the input asset's files into
        /// the output assets (there is no encoder), and fails the job if an asset is gone.
        /// </summary>
        public async Task<Job> GetAsync(string resourceGroupName, string accountName, string transformName, string jobName)
        {
            var account = await client.SignAsync(HttpMethod.Get, resourceGroupName, accountName, $"transforms/{transformName}/jobs/{jobName}").ConfigureAwait(false);
            Job job;
            lock (account)
            {
                if (!account.Jobs.TryGetValue(transformName + "/" + jobName, out job))
                    return null;
            }
            if (job.State == JobState.Queued)
                job.State = JobState.Processing;
            else if (job.State == JobState.Processing)
                job.State = await FinishAsync(account, job).ConfigureAwait(false) ? JobState.Finished : JobState.Error;
            return Snapshot(job);
        }

        static async Task<bool> FinishAsync(MediaAccount account, Job job)
        {
            Asset input;
            List<Asset> outputs;
            lock (account)
            {
                account.Assets.TryGetValue(((JobInputAsset)job.Input).AssetName, out input);
                outputs = job.Outputs.Select(o => account.Assets.TryGetValue(((JobOutputAsset)o).AssetName, out var a) ? a : null).ToList();
            }
            if (input == null || outputs.Contains(null))
                return false;

            var source = MediaAccount.Storage.GetBlobContainerClient(input.Container);
            foreach (var output in outputs)
            {
                var target = MediaAccount.Storage.GetBlobContainerClient(output.Container);
                await foreach (BlobItem item in source.GetBlobsAsync().ConfigureAwait(false))
                {
                    var content = await source.GetBlobClient(item.Name).DownloadContentAsync().ConfigureAwait(false);
                    await target.GetBlobClient(item.Name).UploadAsync(content.Value.Content, overwrite: true).ConfigureAwait(false);
                }
            }
            return true;
        }

        /// <summary>The job as one read sees it, each output in the job's state.</summary>
        static Job Snapshot(Job job) => new Job
        {
            Name = job.Name,
            Input = job.Input,
            State = job.State,
            Outputs = job.Outputs.Select(o => (JobOutput)new JobOutputAsset(((JobOutputAsset)o).AssetName)
            {
                State = job.State,
                Progress = job.State == JobState.Finished ? 100 : 0
            }).ToList()
        };
    }

    public class StreamingLocatorsOperations
    {
        readonly AzureMediaServicesClient client;

        internal StreamingLocatorsOperations(AzureMediaServicesClient client) => this.client = client;

        /// <summary>Returns null when the locator does not exist.</summary>
        public async Task<StreamingLocator> GetAsync(string resourceGroupName, string accountName, string streamingLocatorName)
        {
            var account = await client.SignAsync(HttpMethod.Get, resourceGroupName, accountName, "streamingLocators/" + streamingLocatorName).ConfigureAwait(false);
            lock (account) return account.Locators.TryGetValue(streamingLocatorName, out var locator) ? locator : null;
        }

        /// <summary>Fails with Conflict for a locator name that exists.</summary>
        public async Task<StreamingLocator> CreateAsync(string resourceGroupName, string accountName, string streamingLocatorName, StreamingLocator parameters)
        {
            var account = await client.SignAsync(HttpMethod.Put, resourceGroupName, accountName, "streamingLocators/" + streamingLocatorName).ConfigureAwait(false);
            lock (account)
            {
                if (account.Locators.ContainsKey(streamingLocatorName))
                    throw MediaAccount.Failed("Conflict");
                var locator = new StreamingLocator
                {
                    Name = streamingLocatorName,
                    AssetName = parameters.AssetName,
                    StreamingPolicyName = parameters.StreamingPolicyName,
                    Id = Guid.NewGuid()
                };
                account.Locators[streamingLocatorName] = locator;
                return locator;
            }
        }

        /// <summary>
        /// One download path per file of the locator's asset, and its adaptive streaming manifest
        /// (HLS, DASH and Smooth Streaming) named after the first file; none while the asset is
        /// empty.
        /// </summary>
        public async Task<ListPathsResponse> ListPathsAsync(string resourceGroupName, string accountName, string streamingLocatorName)
        {
            var account = await client.SignAsync(HttpMethod.Post, resourceGroupName, accountName, $"streamingLocators/{streamingLocatorName}/listPaths").ConfigureAwait(false);
            StreamingLocator locator;
            Asset asset;
            lock (account)
            {
                locator = MediaAccount.Find(account.Locators, streamingLocatorName);
                asset = MediaAccount.Find(account.Assets, locator.AssetName);
            }

            var files = new List<string>();
            await foreach (BlobItem item in MediaAccount.Storage.GetBlobContainerClient(asset.Container).GetBlobsAsync().ConfigureAwait(false))
                files.Add(item.Name);

            string prefix = "/" + locator.Id + "/";
            var formats = files.Count == 0 ? new string[0] : new[] { "(format=m3u8-aapl)", "(format=mpd-time-csf)", "" };
            return new ListPathsResponse
            {
                StreamingPaths = formats.Select(f => new StreamingPath
                {
                    Paths = new List<string> { prefix + Path.GetFileNameWithoutExtension(files[0]) + ".ism/manifest" + f }
                }).ToList(),
                DownloadPaths = files.Select(f => prefix + f).ToList()
            };
        }
    }

    public class StreamingEndpointsOperations
    {
        readonly AzureMediaServicesClient client;

        internal StreamingEndpointsOperations(AzureMediaServicesClient client) => this.client = client;

        /// <summary>Returns null when the endpoint does not exist.</summary>
        public async Task<StreamingEndpoint> GetAsync(string resourceGroupName, string accountName, string streamingEndpointName)
        {
            var account = await client.SignAsync(HttpMethod.Get, resourceGroupName, accountName, "streamingEndpoints/" + streamingEndpointName).ConfigureAwait(false);
            lock (account) return account.Endpoints.TryGetValue(streamingEndpointName, out var endpoint) ? endpoint : null;
        }

        public async Task StartAsync(string resourceGroupName, string accountName, string streamingEndpointName)
        {
            var account = await client.SignAsync(HttpMethod.Post, resourceGroupName, accountName, $"streamingEndpoints/{streamingEndpointName}/start").ConfigureAwait(false);
            // On the service, starting is a long-running operation that passes through Starting;
            // here the endpoint is Running as soon as the call returns.
            lock (account) MediaAccount.Find(account.Endpoints, streamingEndpointName).ResourceState = StreamingEndpointResourceState.Running;
        }
    }
}
