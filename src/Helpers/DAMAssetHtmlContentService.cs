/*
 * Builds HTML for DAM assets from a metadata dictionary keyed by strings such as "url", "title",
 * "description", "alt_text" and "image_resolution". GetHtmlContent chooses by MIME prefix: images
 * and videos go to RenderMedia, application types go to RenderRawFiles, and anything else renders
 * nothing. Both renderers pick the element with GetTagFromMimeType and then add title, description
 * and alt attributes from the metadata. GetFallbackHtmlContent rebuilds a minimal dictionary from
 * a stored asset identity when fetched metadata is not available.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Text.Json;

namespace EPiServer.Cms.WelcomeIntegration.UI.Helpers;

public static class DAMAssetHtmlContentService
{
    /// <summary>
    /// These are exact, case-sensitive MIME types that render as links. Any other application type
    /// becomes a div. For example, "application/pdf" gives an a tag, while "application/json" or
    /// "Application/PDF" gives a div.
    /// </summary>
    private static readonly List<string> AvailableApplicationTypes = new()
    {
        "application/zip",
        "application/x-7z-compressed",
        "application/pdf",
        "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        "application/msword",
        "application/vnd.ms-powerpoint",
        "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        "application/vnd.ms-excel",
        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };

    public static IHtmlContent GetHtmlContent(Dictionary<string, object> assetMetadata, string mimeType)
    {
        if (mimeType == null)
        {
            return HtmlString.Empty;
        }

        // The prefix tests ignore case, so "IMAGE/PNG" still renders as an image. A type such as
        // "text/plain" gives empty markup.
        return mimeType switch
        {
            _ when mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) || mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => RenderMedia(assetMetadata, mimeType),
            _ when mimeType.StartsWith("application/", StringComparison.OrdinalIgnoreCase) => RenderRawFiles(assetMetadata, mimeType),
            _ => HtmlString.Empty,
        };
    }

    internal static IHtmlContent RenderMedia(Dictionary<string, object> assetMetadata, string mimeType, bool renderImageDimensions = true)
    {
        // Without a "url" entry nothing is rendered, whatever the MIME type.
        _ = assetMetadata.TryGetValue("url", out var url);

        if (url == null || url.ToString() == null)
        {
            return HtmlString.Empty;
        }

        var tag = GetTagFromMimeType(mimeType, url.ToString()).AttachCommonAttributes(assetMetadata);

        // The resolution value's string form must be JSON with optional integer height and width.
        // For example, {"height":600,"width":800} adds height="600" and width="800". Text that is
        // not JSON makes Deserialize throw, and the exception leaves this method.
        if (renderImageDimensions && assetMetadata.TryGetValue("image_resolution", out var imageResolution) && imageResolution != null && imageResolution.ToString() != null)
        {
            var dimensions = JsonSerializer.Deserialize<Dictionary<string, int?>>(imageResolution.ToString());
            if (dimensions != null)
            {
                if (dimensions.TryGetValue("height", out var height) && height.HasValue)
                {
                    tag.Attributes.Add("height", height.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }

                if (dimensions.TryGetValue("width", out var width) && width.HasValue)
                {
                    tag.Attributes.Add("width", width.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
        }

        return tag;
    }

    private static IHtmlContent RenderRawFiles(Dictionary<string, object> assetMetadata, string mimeType)
    {
        _ = assetMetadata.TryGetValue("url", out var url);

        if (url == null || url.ToString() == null)
        {
            return HtmlString.Empty;
        }

        var tag = GetTagFromMimeType(mimeType, url.ToString()).AttachCommonAttributes(assetMetadata);

        // "Link" is used only when the key is absent. A key present with a null value adds no
        // text, and any title is appended as encoded text, not as markup.
        var title = assetMetadata.GetValueOrDefault("title", "Link");
        if (title != null && title.ToString() != null)
        {
            tag.InnerHtml.Append(title.ToString());
        }

        return tag;
    }

    private static TagBuilder GetTagFromMimeType(string mimeType, string url)
    {
        // For example, "video/mp4" gives a video element with a nested source. An unlisted type
        // yields a bare div, which still receives the common attributes and, for files, the title
        // text.
        return mimeType switch
        {
            _ when mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase) => new TagBuilder("img")
            {
                Attributes = { { "src", url } }
            },

            _ when mimeType.StartsWith("video/", StringComparison.OrdinalIgnoreCase) => CreateVideoTag(url),

            _ when mimeType.StartsWith("application/", StringComparison.OrdinalIgnoreCase) && AvailableApplicationTypes.Contains(mimeType) => new TagBuilder("a")
            {
                Attributes = { { "href", url }, { "target", "_blank" } },
            },

            _ => new TagBuilder("div")
        };
    }

    private static TagBuilder CreateVideoTag(string url)
    {
        // The controls attribute turns on the browser's playback controls. The trailing text shows
        // only in browsers that cannot play HTML5 video.
        var video = new TagBuilder("video")
        {
            Attributes = { { "controls", null } }
        };

        var source = new TagBuilder("source");
        source.Attributes.Add("src", url);

        video.InnerHtml.AppendHtml(source);
        video.InnerHtml.AppendLine("Your browser does not support HTML5 video.");

        return video;
    }

    /// <summary>
    /// Only non-null values are added. alt_text is written as the standard alt attribute, while
    /// description is written as an attribute of that same name.
    /// </summary>
    private static TagBuilder AttachCommonAttributes(this TagBuilder tag, Dictionary<string, object> assetMetadata)
    {
        if (assetMetadata.TryGetValue("title", out var title) && title != null)
        {
            tag.Attributes.Add("title", title.ToString());
        }

        if (assetMetadata.TryGetValue("description", out var description) && description != null)
        {
            tag.Attributes.Add("description", description.ToString());
        }

        if (assetMetadata.TryGetValue("alt_text", out var altText) && altText != null)
        {
            tag.Attributes.Add("alt", altText.ToString());
        }

        return tag;
    }

    public static IHtmlContent GetFallbackHtmlContent(DAMAssetIdentity assetIdentity)
    {
        // The identity's stored URI and title take the place of fetched metadata. There is no
        // image_resolution entry, so images get no size attributes.
        var customMetaData = new Dictionary<string, object>()
        {
            { "url", assetIdentity.DAMAssetUri },
            { "title", assetIdentity.Metadata?.Title },
        };

        // "application/" is not in the allow-list, so files fall back to a div holding the title.
        return assetIdentity.Metadata?.Type switch
        {
            DAMAssetType.Image => RenderMedia(customMetaData, "image/", true),
            DAMAssetType.Video => RenderMedia(customMetaData, "video/", true),
            DAMAssetType.File => RenderRawFiles(customMetaData, "application/"),
            _ => HtmlString.Empty,
        };
    }
}
