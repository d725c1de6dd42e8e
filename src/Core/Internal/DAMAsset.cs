using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal;

/// <summary>
/// A DAM asset as media content of the CMS; DAMUrl is the asset's URL in the asset platform.
/// </summary>
public class DAMAsset : MediaData
{
    public Uri DAMUrl { get; set; } = null!;
}

public class DAMImageAsset : DAMAsset { }

public class DAMVideoAsset : DAMAsset { }
