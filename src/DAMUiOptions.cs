/*
 * Options bound from the Cms configuration section. They switch the DAM UI on, list the content
 * types the picker offers, set how long fetched asset metadata stays cached, and carry client
 * settings keyed by store name.
 */
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.ServiceLocation;
using System;
using System.Collections.Generic;

namespace EPiServer.Cms.WelcomeIntegration.UI;

[Options(ConfigurationSection = "Cms")]
public class DAMUiOptions
{
    /// <summary>
    /// When true, DAMUiInitializationModule leaves the package's embedded localization provider in
    /// place.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// When non-null, DamUiModuleViewModel overwrites every Settings entry's AvailableTypes string
    /// with these types joined by commas and lowercased, so this list wins over the literal below.
    /// </summary>
    public IEnumerable<Type> AvailableTypes { get; set; } = new Type[]
    {
        typeof(DAMImageAsset),
        typeof(DAMVideoAsset),
        typeof(DAMAsset)
    };

    /// <summary>
    /// Used as the absolute expiration of each cached metadata entry in DAMAssetMetadataService.
    /// </summary>
    public TimeSpan AssetMetadataCacheExpiration { get; set; } = TimeSpan.FromMinutes(10);

    public Dictionary<string, Dictionary<string, string>> Settings { get; set; } = new()
    {
        {
            "Welcome",
            new Dictionary<string, string>
            {
                { "IconClass", "epi-iconObjectExternalLink" },
                { "AvailableTypes", "episerver.cms.welcomeintegration.core.internal.damimageasset,episerver.cms.welcomeintegration.core.internal.damvideoasset,episerver.cms.welcomeintegration.core.internal.damasset"},
                { "StoreName", "episervercmsdamcontentcreation" },
                { "Endpoint", "https://cmp.optimizely.com" },
                { "Path", "/cloud/library-picker" }
            }
        }
    };
}
