using Azure.Storage.Blobs;
using Microsoft.Azure.Cosmos.Table;
using Microsoft.Azure.Management.Media;
using Microsoft.Azure.Management.Media.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure.Authentication;
using DRAROLIO.Core.Security.Encryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace DRAROLIO.Core.Azure
{
    /// <summary>
    /// Kept for existing callers; every public method still needs the Azure settings read in the
    /// constructor to be present.
    /// </summary>
    [Obsolete("Media Services ya no aplica en el proyecto")]
    public class MediaServices
    {
        /// <summary>
        /// One table per instance holds one row per conversion, keyed by the caller's partition id
        /// and the path hash.
        /// </summary>
        readonly TableStorage storage;
        readonly string TenantId, ApiClientId, ApiClientSecret, ResourceGroup, AccountName, CDN, SubscriptionId;
        /// <summary>
        /// Reassigned on each public call, which disposes the one before, so private helpers rely
        /// on a public method having created it first.
        /// </summary>
        IAzureMediaServicesClient client;
        /// <summary>
        /// Every job is created and read under this single transform, so GetJob only finds jobs
        /// submitted through RunAsync.
        /// </summary>
        const string TRANSFORM_NAME = "AdaptiveStreamingTransform";

        public MediaServices()
        {
            TenantId = Config.GetValue("Azure", "TenantId");
            ApiClientId = Config.GetValue("Azure", "ClientId");
            ApiClientSecret = Config.GetValue("Azure", "ClientSecret");
            ResourceGroup = Config.GetValue("Azure", "MediaServicesResourceGroup");
            AccountName = Config.GetValue("Azure", "MediaServicesAccountName");
            CDN = Config.GetValue("Azure", "MediaServicesCDN");
            SubscriptionId = Config.GetValue("Azure", "Subscription");

            // Constructing this class touches table storage, because TableStorage creates the
            // table if it is missing.
            storage = new TableStorage(Config.GetConnectionString("AzureStorage"), "MediaConversions");
        }

        public async Task DeleteAsync(string key)
        {
            // Only the output asset is removed; the input asset and locator named from the same
            // key are left in place.
            string outputAssetName = "output-" + key;

            client = await CreateMediaServicesClientAsync();

            await DeleteAssetAsync(outputAssetName);
        }

        /// <summary>
        /// Returns the MD5 key of the path, which names the job, both assets and later the locator;
        /// the same path always maps to the same names.
        /// </summary>
        public async Task<string> RunAsync(Stream file, string aplentId, string path, int id)
        {
            string key = CryptographyHelper.GetMd5Hash(path);
            string jobName = "job-" + key;
            string inputAssetName = "input-" + key;
            string outputAssetName = "output-" + key;

            var entity = new MediaServicesJobInfo(aplentId, key)
            { 
                FileId = id, 
                FilePath = path, 
                Status = JobState.Processing,
                Timestamp = DateTime.Now
            };

            // The row is written as Processing before any Media Services call, so a crash
            // mid-upload leaves it in that state.
            await storage.AddOrUpdateRow(entity);

            try
            {
                client = await CreateMediaServicesClientAsync();
                // Sets the retry timeout for long-running operations to 2, which the client reads
                // in seconds.
                client.LongRunningOperationRetryTimeout = 2;

                await GetOrCreateTransformAsync();

                await CreateInputAssetAsync(inputAssetName, path, file);

                // The created asset may carry a GUID suffix on a name clash, so its returned name,
                // not outputAssetName, is passed to the job.
                Asset outputAsset = await CreateOutputAssetAsync(outputAssetName);

                await SubmitJobAsync(jobName, inputAssetName, outputAsset.Name);

                // Queued only means the job was accepted; nothing here waits for it to finish or
                // updates the row afterwards.
                entity.Status = JobState.Queued;
            }
            catch (Exception ex)
            {
                // Any failure is stored on the row instead of thrown, so callers must read the row
                // to learn that the upload failed.
                entity.Status = JobState.Error;
                entity.Message = ex.Message;
            }

            // InsertOrMerge updates the same row written above, since PartitionKey and RowKey are
            // unchanged.
            await storage.AddOrUpdateRow(entity);

            return key;
        }

        /// <summary>
        /// Each tuple is a kind ("stream" or "download") and an https URL on the configured CDN
        /// host.
        /// </summary>
        public async Task<IList<Tuple<string, string>>> GetUrls(string key)
        {
            try
            {
                // Assumes the output asset kept its unsuffixed name; if CreateOutputAssetAsync
                // added a GUID suffix, this name is wrong.
                string outputAssetName = "output-" + key;
                string locatorName = "locator-" + key;

                client = await CreateMediaServicesClientAsync();

                // The locator made by an earlier call for the same key is used again.
                StreamingLocator locator = await CreateStreamingLocatorAsync(outputAssetName, locatorName);

                IList<Tuple<string, string>> listUrls = await GetStreamingUrlsAsync(locator.Name);

                return listUrls;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<Job> GetJob(string jobName)
        {
            client = await CreateMediaServicesClientAsync();

            return await client.Jobs.GetAsync(ResourceGroup, AccountName, TRANSFORM_NAME, jobName);
        }

        async Task<ServiceClientCredentials> GetCredentialsAsync()
        {
            var clientCredential = new Microsoft.IdentityModel.Clients.ActiveDirectory.ClientCredential(ApiClientId, ApiClientSecret);

            // Authenticates as the app with a client secret against the public Azure cloud,
            // fetching a new token on every client creation.
            var settings = ActiveDirectoryServiceSettings.Azure;
            // Azure.AuthenticationEndpoint, when set, names another authority, which can't be
            // validated against the public cloud's list.
            string endpoint = Config.GetValue("Azure", "AuthenticationEndpoint");
            if (!string.IsNullOrEmpty(endpoint))
                settings = new ActiveDirectoryServiceSettings { AuthenticationEndpoint = new Uri(endpoint), TokenAudience = settings.TokenAudience, ValidateAuthority = false };

            return await ApplicationTokenProvider.LoginSilentAsync(TenantId, clientCredential, settings);
        }

        async Task<IAzureMediaServicesClient> CreateMediaServicesClientAsync()
        {
            var credentials = await GetCredentialsAsync();

            this.client?.Dispose();
            var client = new AzureMediaServicesClient(new Uri("https://management.azure.com/"), credentials)
            {
                SubscriptionId = SubscriptionId
            };

            return client;
        }

        /// <summary>  
        /// If the specified transform exists, get that transform.  
        /// If the it does not exist, creates a new transform.  
        /// </summary>  
        /// <returns></returns>  
        async Task<Transform> GetOrCreateTransformAsync()
        {
            // Relies on the SDK returning null for a missing transform rather than throwing.
            var transform = await client.Transforms.GetAsync(ResourceGroup, AccountName, TRANSFORM_NAME);

            if (transform == null)
            {
                // Start by defining the desired outputs.  
                TransformOutput[] output = new TransformOutput[]
                {
                        new TransformOutput
                        {  
                            Preset = new BuiltInStandardEncoderPreset()  
                            {  
                                // Built-in encoding preset for Adaptive Bitrate Streaming.  
                                PresetName = EncoderNamedPreset.AdaptiveStreaming  
                            }  
                        }  
                };

                // Created without a description; the named preset produces a multi-bitrate set
                // suited to adaptive streaming.
                transform =
                    await client.Transforms.CreateOrUpdateAsync(ResourceGroup, AccountName, TRANSFORM_NAME, output,
                    null);
            }

            return transform;
        }

        /// <summary>  
        /// Creates a new input Asset and uploads the specified video content into it.  
        /// </summary>  
        /// <param name="assetName">The asset name.</param>  
        /// <param name="fileToUpload">file path to upload</param>
        /// <param name="content">The file contents.</param>
        /// <returns></returns>  
        async Task<Asset> CreateInputAssetAsync(string assetName, string fileToUpload, Stream content)
        {
            Asset asset = await client.Assets.CreateOrUpdateAsync(ResourceGroup, AccountName, assetName, new Asset());

            // The write SAS lasts four hours, so the upload of one file must finish inside that
            // window.
            var response =
             await client.Assets.ListContainerSasAsync(
                 ResourceGroup,
                 AccountName,
                 assetName,
                 permissions: AssetContainerPermission.ReadWrite,
                 expiryTime: DateTime.UtcNow.AddHours(4).ToUniversalTime());

            // Only the first container URL is used, so the asset's primary container receives the
            // upload.
            var uploadSasUrl = response.AssetContainerSasUrls.First();

            BlobContainerClient container = new BlobContainerClient(new Uri(uploadSasUrl));

            // The blob is named after the file name of the path only, dropping any folders.
            BlobClient blob = container.GetBlobClient(Path.GetFileName(fileToUpload));

            // Uploads from the stream's current position; a stream already read to the end uploads
            // an empty blob. A run for the same path again replaces the blob it uploaded before.
            await blob.UploadAsync(content, overwrite: true);

            return asset;
        }

        public async Task DeleteAssetAsync(string assetName)
        {
            await client.Assets.DeleteAsync(ResourceGroup, AccountName, assetName).ConfigureAwait(false);
        }

        /// <summary>  
        /// Creates an output asset. The output from the encoding Job must be written to an Asset.  
        /// </summary>  
        /// <param name="assetName">The output asset name.</param>  
        /// <returns></returns>  
        async Task<Asset> CreateOutputAssetAsync(string assetName)
        {
            // Returns null when the asset does not exist, which selects the plain-name branch
            // below.
            Asset outputAsset = await client.Assets.GetAsync(ResourceGroup, AccountName, assetName);

            Asset asset = new Asset();
            var outputAssetName = assetName;

            if (outputAsset != null)
            {
                // Name collision: create a unique asset name instead.  
                // Note that the returned Asset can have a different name than the one specified as an input parameter.  
                String uniqueness = $"-{Guid.NewGuid():N}";
                // Example: "output-abc" becomes "output-abc-" followed by 32 hex digits from the
                // GUID.
                outputAssetName += uniqueness;
                Console.WriteLine("Warning – found an existing Asset with name = " + assetName);
                Console.WriteLine("Creating an Asset with this name instead: " + outputAssetName);
            }

            return await client.Assets.CreateOrUpdateAsync(ResourceGroup, AccountName, outputAssetName, asset);
        }

        /// <summary>  
        /// Submits an encoding Job with a single MediaEncoder for Standard job based on a predefined preset.  
        /// The encodes the file that was uploaded to the input Asset in the CreateInputAsset method.  
        /// </summary>  
        /// <param name="jobName">The job name.</param>  
        /// <param name="inputAssetName">The name of the input asset.</param>  
        /// <param name="outputAssetName">he name of the output asset.</param>  
        /// <returns></returns>  
        async Task<Job> SubmitJobAsync(string jobName, string inputAssetName, string outputAssetName)
        {
            JobInput jobInput = new JobInputAsset(assetName: inputAssetName);

            JobOutput[] jobOutputs =
            {
                new JobOutputAsset(outputAssetName),
            };

            // Job names come from the path hash, so resubmitting the same path reuses the job name
            // under this transform.
            Job job = await client.Jobs.CreateAsync(
                ResourceGroup,
                AccountName,
                TRANSFORM_NAME,
                jobName,
                new Job
                {
                    Input = jobInput,
                    Outputs = jobOutputs,
                });

            return job;
        }

        /// <summary>  
        /// Polls Media Services for the status of the Job.  
        /// </summary>  
        /// <param name="jobName">The job name.</param>  
        /// <returns></returns>  
        async Task<Job> WaitForJobToFinishAsync(string jobName)
        {
            Job job;
            do
            {
                job = await client.Jobs.GetAsync(ResourceGroup, AccountName, TRANSFORM_NAME, jobName);

                Console.WriteLine($"Job is '{job.State}'.");
                for (int i = 0; i < job.Outputs.Count; i++)
                {
                    JobOutput output = job.Outputs[i];
                    Console.Write($"\tJobOutput[{i}] is '{output.State}'.");
                    if (output.State == JobState.Processing)
                    {
                        Console.Write($"  Progress: '{output.Progress}'.");
                    }
                    Console.WriteLine();
                }

                // Skips the one-minute delay after a terminal state so the loop can exit at once.
                if (job.State != JobState.Finished && job.State != JobState.Error && job.State != JobState.Canceled)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1));
                }
            }
            while (job.State != JobState.Finished && job.State != JobState.Error && job.State != JobState.Canceled);

            return job;
        }

        /// <summary>  
        /// Gets the StreamingLocator of that name, or creates it for the specified asset and with the specified streaming policy name.  
        /// Once the StreamingLocator is created the output asset is available to clients for playback.  
        /// </summary>  
        /// <param name="assetName">The output asset name.</param>  
        /// <param name="locatorName">The locator.</param>  
        /// <returns></returns>  
        async Task<StreamingLocator> CreateStreamingLocatorAsync(string assetName, string locatorName)
        {
            StreamingLocator locator = await client.StreamingLocators.GetAsync(ResourceGroup, AccountName, locatorName) ?? await client.StreamingLocators.CreateAsync(
                ResourceGroup,
                AccountName,
                locatorName,
                new StreamingLocator
                {
                    AssetName = assetName,
                    StreamingPolicyName = PredefinedStreamingPolicy.DownloadAndClearStreaming
                });

            return locator;
        }

        /// <summary>  
        /// Checks to make sure the streaming endpoint is running and then gets the streaming urls.  
        /// </summary>  
        /// <param name="locatorName">The locator name.</param>  
        /// <returns></returns>  
        async Task<IList<Tuple<string, string>>> GetStreamingUrlsAsync(string locatorName)
        {
            List<Tuple<string, string>> streamingUrls = new List<Tuple<string, string>>();

            // Make sure the streaming endpoint is in the "Running" state.  
            StreamingEndpoint streamingEndpoint = await client.StreamingEndpoints.GetAsync(ResourceGroup, AccountName, "q10cdn-media");
            // If the endpoint is missing, the paths are still listed and built on the CDN host.
            if (streamingEndpoint != null)
            {
                if (streamingEndpoint.ResourceState != StreamingEndpointResourceState.Running)
                {
                    // Starting an endpoint is a long-running operation; this call waits for it to
                    // complete before returning.
                    await client.StreamingEndpoints.StartAsync(ResourceGroup, AccountName, "q10cdn-media");
                }
            }

            var paths = await client.StreamingLocators.ListPathsAsync(ResourceGroup, AccountName, locatorName);

            foreach (StreamingPath path in paths.StreamingPaths)
            {
                var builder = new UriBuilder()
                {
                    Scheme = "https",
                    Host = CDN,
                    Path = path.Paths[0]
                };

                streamingUrls.Add(new Tuple<string, string>("stream", builder.ToString()));
            }

            foreach (string path in paths.DownloadPaths)
            {
                var builder = new UriBuilder()
                {
                    Scheme = "https",
                    Host = CDN,
                    Path = path
                };

                streamingUrls.Add(new Tuple<string, string>("download", builder.ToString()));
            }

            return streamingUrls;
        }
    }
}
