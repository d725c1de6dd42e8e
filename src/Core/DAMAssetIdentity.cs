using System.Text.Json.Serialization;
using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.Core;

/// <summary>
/// Read from and written to JSON by name; numbers are read too.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<DAMAssetType>))]
public enum DAMAssetType
{
    Asset,
    Image,
    Video,
    File
}

/// <summary>
/// One usage of an asset that the asset platform has been told of: the content that uses it, that
/// content's URL and the platform's tracking id.
/// </summary>
public record TrackingData(string ContentUsageGuid, string ContentUri, string TrackingId);

/// <summary>
/// Kept as JSON text on the asset's identity mapping.
/// </summary>
public record DAMMetadata(string? Title, DAMAssetType Type, IList<TrackingData>? Trackings = null);

/// <summary>
/// A DAM asset's URL mapped to a content item of the CMS.
/// </summary>
public class DAMAssetIdentity
{
    public ContentReference ContentLink { get; set; } = null!;
    public Guid ContentGuid { get; set; }
    public Uri DAMAssetUri { get; set; } = null!;
    public DAMMetadata? Metadata { get; set; }
}

public interface IDAMAssetIdentityResolver
{
    /// <summary>
    /// Returns null for content that is not a DAM asset.
    /// </summary>
    DAMAssetIdentity? Get(ContentReference contentLink);

    /// <summary>
    /// Returns null for an unknown URL unless createMissing is set; a new identity keeps
    /// metadataJson and gets a content item.
    /// </summary>
    DAMAssetIdentity? Get(Uri externalUrl, string metadataJson, bool createMissing);

    DAMAssetIdentity Map(MappedIdentity mappedIdentity);
}
