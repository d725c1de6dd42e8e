/*
 * Replaces a self-closing dam-asset element, whose content-reference attribute points at a
 * ContentReference model value, with markup for the DAM asset it maps to. It resolves the DAM
 * identity, parses the asset id as a GUID, fetches metadata and renders by MIME type through
 * DAMAssetHtmlContentService. Missing or unusable input suppresses output. A failure while
 * fetching or rendering falls back to markup built from the stored identity.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using Microsoft.AspNetCore.Razor.TagHelpers;

namespace EPiServer.Cms.WelcomeIntegration.UI.Helpers;

[HtmlTargetElement("dam-asset", Attributes = "content-reference", TagStructure = TagStructure.WithoutEndTag)]
public class DAMAssetTagHelper : TagHelper
{
    private readonly IDAMAssetMetadataService _metadataService;
    private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;

    [HtmlAttributeName("content-reference")]
    public Microsoft.AspNetCore.Mvc.ViewFeatures.ModelExpression ContentReferenceExpr { get; set; }

    public DAMAssetTagHelper(IDAMAssetMetadataService metadataService, IDAMAssetIdentityResolver damAssetIdentityResolver)
    {
        _metadataService = metadataService;
        _damAssetIdentityResolver = damAssetIdentityResolver;
    }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        if (context == null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        if (ContentReferenceExpr == null)
        {
            output.SuppressOutput();
            return;
        }

        // Clearing the tag name drops the dam-asset element itself, so only the generated markup
        // is written.
        output.TagName = null;

        // The value's type must be exactly ContentReference, so an instance of a type derived from
        // it is suppressed even when it has a value.
        if (ContentReferenceExpr.ModelExplorer.Model == null
            || ContentReferenceExpr.ModelExplorer.ModelType != typeof(EPiServer.Core.ContentReference))
        {
            output.SuppressOutput();
            return;
        }

        var contentReference = (EPiServer.Core.ContentReference)ContentReferenceExpr.ModelExplorer.Model;
        var asset = _damAssetIdentityResolver.Get(contentReference);

        if (asset == null)
        {
            output.SuppressOutput();
            return;
        }

        await RenderWithMetadata(output, asset);
    }

    private async Task RenderWithMetadata(TagHelperOutput output, DAMAssetIdentity assetIdentity)
    {
        var assetId = assetIdentity.GetAssetId();
        // An id that is missing, is not a GUID or is all zeros renders nothing, and the fallback
        // is not tried.
        if (assetId == null || !Guid.TryParse(assetId, out var damAssetId) || damAssetId.Equals(Guid.Empty))
        {
            output.SuppressOutput();
            return;
        }

        try
        {
            Dictionary<string, object> metadata = await _metadataService.GetAssetMetadata(damAssetId);

            if (metadata == null)
            {
                output.SuppressOutput();
                return;
            }

            // Without a "mime_type" key nothing is appended and output is not suppressed. Because
            // the tag name is cleared, the output is simply empty.
            if (metadata.TryGetValue("mime_type", out var mimeType))
            {
                if (mimeType == null || mimeType.ToString() == null)
                {
                    output.SuppressOutput();
                    return;
                }

                var htmlContent = DAMAssetHtmlContentService.GetHtmlContent(metadata, mimeType.ToString());

                output.Content.AppendHtml(htmlContent);
            }
        }
        catch (Exception)
        {
            // Any exception from fetching metadata or rendering, including invalid resolution
            // JSON, gives markup built from the identity's stored URI, title and type instead.
            if (assetIdentity != null)
            {
                output.Content.AppendHtml(DAMAssetHtmlContentService.GetFallbackHtmlContent(assetIdentity));
                return;
            }

            output.SuppressOutput();
        }
    }
}
