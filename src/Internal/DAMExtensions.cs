/*
 * Extracts the asset id from the last segment of an identity's DAM asset URI. A GUID segment is
 * returned as is.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using System;
using System.Linq;
using System.Text;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal;

public static class DAMExtensions
{
    public static string GetAssetId(this DAMAssetIdentity assetIdentity)
    {
        // A null identity or a blank segment yields an empty string rather than an exception.
        if (assetIdentity == null)
        {
            return string.Empty;
        }

        var encodedAssetId = assetIdentity.DAMAssetUri.Segments.Last();

        if (string.IsNullOrWhiteSpace(encodedAssetId))
        {
            return string.Empty;
        }

        if (Guid.TryParse(encodedAssetId, out _))
        {
            return encodedAssetId;
        }

        // A non-GUID segment is Base64-decoded as UTF-8, and the text between the first and any
        // second equals sign is returned, so "key=value" gives "value".
        return Encoding.UTF8.GetString(Convert.FromBase64String(encodedAssetId)).Split("=")[1];
    }
}
