/*
 * Renders a DAM image as HTML for a partial content view. It resolves the content item's DAM
 * identity and parses its asset id as a non-empty GUID. It then fetches the asset metadata and
 * lets DAMAssetHtmlContentService build an img tag without size attributes. If there is no
 * identity or usable id, or any step throws, it falls back to an img built from the content's own
 * DAM URL and name.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI.Helpers;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Logging;
using EPiServer.Web.Internal;
using EPiServer.Web.Mvc;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;
using System.Text;

namespace EPiServer.Cms.WelcomeIntegration.UI.Components;

public class DAMImageAssetViewComponent : PartialContentComponent<DAMImageAsset>
{
    private static readonly ILogger Logger = LogManager.GetLogger(typeof(DAMImageAssetViewComponent));
    private readonly IDAMAssetMetadataService _metadataService;
    private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;

    public DAMImageAssetViewComponent(IDAMAssetMetadataService metadataService, IDAMAssetIdentityResolver damAssetIdentityResolver)
    {
        _metadataService = metadataService;
        _damAssetIdentityResolver = damAssetIdentityResolver;
    }
    protected override IViewComponentResult InvokeComponent(DAMImageAsset currentContent)
    {
        try
        {
            DAMAssetIdentity? asset = _damAssetIdentityResolver.Get(currentContent.ContentLink);
            if (asset != null)
            {
                var assetId = asset.GetAssetId();
                if (assetId != null && Guid.TryParse(assetId, out var damAssetId) && !damAssetId.Equals(Guid.Empty))
                {
                    // Blocks on the metadata task because InvokeComponent is synchronous, and the
                    // "image/" type selects an img element. If the metadata has no "url" entry,
                    // the result is empty markup rather than the fallback image.
                    IHtmlContent htmlContent = DAMAssetHtmlContentService.RenderMedia(_metadataService.GetAssetMetadata(damAssetId).GetAwaiter().GetResult(), "image/", false);
                    StringBuilder sb = new StringBuilder();
                    using (var writer = new System.IO.StringWriter(sb))
                    {
                        // Writes the tag through the default HTML encoder into the builder, so the
                        // component returns the finished markup as one string.
                        htmlContent.WriteTo(writer, System.Text.Encodings.Web.HtmlEncoder.Default);

                        return new HtmlContentViewComponentResult(new HtmlString(sb.ToString()));
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The error is only logged, and execution continues to the fallback image below.
            Logger.Error(ex.Message, ex);
        }

        // WebUtility.HtmlEncode also encodes single quotes, which keeps the values inside the
        // single-quoted attributes. A null DAMUrl gives an empty src.
        var encodedName = System.Net.WebUtility.HtmlEncode(currentContent.Name);
        var encodedUrl = System.Net.WebUtility.HtmlEncode(currentContent.DAMUrl?.ToString());
        return new HtmlContentViewComponentResult(new HtmlString(
            $"<img src='{encodedUrl}' alt='{encodedName}' title='{encodedName}' class='image-file' />"));
    }
}
