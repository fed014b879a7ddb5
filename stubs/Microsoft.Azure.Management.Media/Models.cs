// Stand-in for Microsoft.Azure.Management.Media.Models: the resources and named values that the
// management client takes and returns, with only the members DRAROLIO.Core uses. The named values
// are strings, so they compare with and assign to strings as the service's string values do.
using System;
using System.Collections.Generic;

namespace Microsoft.Azure.Management.Media.Models
{
    public class Asset
    {
        public string Name { get; internal set; }

        /// <summary>The blob container that holds the asset's files.</summary>
        internal string Container { get; set; }
    }

    public class AssetContainerSas
    {
        public IList<string> AssetContainerSasUrls { get; internal set; }
    }

    public static class AssetContainerPermission
    {
        public const string ReadWrite = "ReadWrite";
    }

    public class Transform
    {
        public string Name { get; internal set; }
        public IList<TransformOutput> Outputs { get; internal set; }
    }

    public class TransformOutput
    {
        public BuiltInStandardEncoderPreset Preset { get; set; }
    }

    public class BuiltInStandardEncoderPreset
    {
        public string PresetName { get; set; }
    }

    public static class EncoderNamedPreset
    {
        public const string AdaptiveStreaming = "AdaptiveStreaming";
    }

    public class Job
    {
        public string Name { get; internal set; }
        public JobInput Input { get; set; }
        public IList<JobOutput> Outputs { get; set; }
        public string State { get; internal set; }
    }

    public abstract class JobInput
    {
    }

    public class JobInputAsset : JobInput
    {
        public JobInputAsset(string assetName)
        {
            AssetName = assetName;
        }

        public string AssetName { get; }
    }

    public abstract class JobOutput
    {
        public string State { get; internal set; }
        public int Progress { get; internal set; }
    }

    public class JobOutputAsset : JobOutput
    {
        public JobOutputAsset(string assetName)
        {
            AssetName = assetName;
        }

        public string AssetName { get; }
    }

    /// <summary>
    /// The service also reports Canceling and Scheduled, which this stub lacks.
    /// </summary>
    public static class JobState
    {
        public const string Queued = "Queued";
        public const string Processing = "Processing";
        public const string Finished = "Finished";
        public const string Error = "Error";
        public const string Canceled = "Canceled";
    }

    public class StreamingLocator
    {
        public string Name { get; internal set; }
        public string AssetName { get; set; }
        public string StreamingPolicyName { get; set; }

        /// <summary>The id that the streaming and download paths start with.</summary>
        internal Guid Id { get; set; }
    }

    public static class PredefinedStreamingPolicy
    {
        public const string DownloadAndClearStreaming = "Predefined_DownloadAndClearStreaming";
    }

    public class ListPathsResponse
    {
        public IList<StreamingPath> StreamingPaths { get; internal set; }
        public IList<string> DownloadPaths { get; internal set; }
    }

    public class StreamingPath
    {
        public IList<string> Paths { get; internal set; }
    }

    public class StreamingEndpoint
    {
        public string Name { get; internal set; }
        public string ResourceState { get; internal set; }
    }

    /// <summary>
    /// The service also reports Starting, Stopping, Deleting and Scaling, which this stub lacks.
    /// </summary>
    public static class StreamingEndpointResourceState
    {
        public const string Stopped = "Stopped";
        public const string Running = "Running";
    }
}
