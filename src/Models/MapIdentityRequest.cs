/*
 * Request naming an external asset URL to map, with a title and an asset type that defaults to
 * Asset.
 */
using EPiServer.Cms.WelcomeIntegration.Core;

namespace EPiServer.Cms.WelcomeIntegration.UI.Models;

public record MapIdentityRequest
{
    public string? Title { get; set; }
    public DAMAssetType AssetType { get; set; } = DAMAssetType.Asset;

    public string? ExternalUrl { get; set; }
}
