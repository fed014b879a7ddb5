// Stand-in for Microsoft.Azure.Management.Media's client: the Azure Media Services management
// client, answering from accounts kept in this process's memory instead of from Azure Resource
// Manager. Every account's storage is the local storage emulator (UseDevelopmentStorage=true):
// asset containers there are real, so uploads through their SAS URLs really land. Not an encoder.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Microsoft.Azure.Management.Media.Models;
using Microsoft.Rest;

namespace Microsoft.Azure.Management.Media
{
    public interface IAzureMediaServicesClient : IDisposable
    {
        int? LongRunningOperationRetryTimeout { get; set; }
        TransformsOperations Transforms { get; }
        AssetsOperations Assets { get; }
        JobsOperations Jobs { get; }
        StreamingLocatorsOperations StreamingLocators { get; }
        StreamingEndpointsOperations StreamingEndpoints { get; }
    }

    public class AzureMediaServicesClient : IAzureMediaServicesClient
    {
        public AzureMediaServicesClient(Uri baseUri, ServiceClientCredentials credentials)
        {
            BaseUri = baseUri;
            Credentials = credentials;
            Transforms = new TransformsOperations(this);
            Assets = new AssetsOperations(this);
            Jobs = new JobsOperations(this);
            StreamingLocators = new StreamingLocatorsOperations(this);
            StreamingEndpoints = new StreamingEndpointsOperations(this);
        }

        public Uri BaseUri { get; }
        public ServiceClientCredentials Credentials { get; }
        public string SubscriptionId { get; set; }
        public int? LongRunningOperationRetryTimeout { get; set; }

        public TransformsOperations Transforms { get; }
        public AssetsOperations Assets { get; }
        public JobsOperations Jobs { get; }
        public StreamingLocatorsOperations StreamingLocators { get; }
        public StreamingEndpointsOperations StreamingEndpoints { get; }

        /// <summary>Holds no connection of its own, so there is nothing to release.</summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Has the credentials sign the request for a resource of the account, as the real client
        /// does before sending it, so credentials that can't get a token fail the call; then gives
        /// the account whose memory answers it.
        /// </summary>
        internal async Task<MediaAccount> SignAsync(HttpMethod method, string resourceGroupName, string accountName, string resource)
        {
            var uri = new Uri(BaseUri, $"subscriptions/{SubscriptionId}/resourceGroups/{resourceGroupName}/providers/Microsoft.Media/mediaServices/{accountName}/{resource}");
            using (var request = new HttpRequestMessage(method, uri))
            {
                await Credentials.ProcessHttpRequestAsync(request, CancellationToken.None).ConfigureAwait(false);
                if (request.Headers.Authorization == null)
                    throw MediaAccount.Failed("Unauthorized");
            }
            return MediaAccount.Of(SubscriptionId, resourceGroupName, accountName);
        }
    }

    /// <summary>One Media Services account's resources, kept for the life of the process.</summary>
    internal class MediaAccount
    {
        static readonly ConcurrentDictionary<string, MediaAccount> accounts = new ConcurrentDictionary<string, MediaAccount>(StringComparer.OrdinalIgnoreCase);

        internal static readonly BlobServiceClient Storage = new BlobServiceClient("UseDevelopmentStorage=true");

        internal readonly Dictionary<string, Transform> Transforms = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, Asset> Assets = new Dictionary<string, Asset>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Keyed by "transform/job".</summary>
        internal readonly Dictionary<string, Job> Jobs = new Dictionary<string, Job>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, StreamingLocator> Locators = new Dictionary<string, StreamingLocator>(StringComparer.OrdinalIgnoreCase);
        /// <summary>A new account has one streaming endpoint, "default", stopped.</summary>
        internal readonly Dictionary<string, StreamingEndpoint> Endpoints = new Dictionary<string, StreamingEndpoint>(StringComparer.OrdinalIgnoreCase)
        {
            ["default"] = new StreamingEndpoint { Name = "default", ResourceState = StreamingEndpointResourceState.Stopped }
        };

        internal static MediaAccount Of(string subscriptionId, string resourceGroupName, string accountName) =>
            accounts.GetOrAdd($"{subscriptionId}/{resourceGroupName}/{accountName}", _ => new MediaAccount());

        /// <summary>The named resource, or the service's NotFound failure.</summary>
        internal static T Find<T>(Dictionary<string, T> resources, string name) =>
            resources.TryGetValue(name, out var resource) ? resource : throw Failed("NotFound");

        /// <summary>The failure the real client throws for an error status of the service.</summary>
        internal static RestException Failed(string status) =>
            new RestException($"Operation returned an invalid status code '{status}'");
    }
}
