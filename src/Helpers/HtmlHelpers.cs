/*
 * Razor HTML helper extensions that render a DAM asset from a view-model expression. One overload
 * takes a ContentReference, resolves its DAM identity and parses the asset id. The other takes the
 * asset GUID directly. Both end in a shared private overload that fetches metadata and renders by
 * MIME type, returning empty content whenever a step has nothing to use.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc.Rendering;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.WelcomeIntegration.UI.Helpers;

public static class HtmlHelpers
{
    public static async Task<IHtmlContent> RenderTagWithMetadata<TModel>(
        this IHtmlHelper<TModel> htmlHelper,
        System.Linq.Expressions.Expression<Func<TModel, EPiServer.Core.ContentReference?>> expression)
    {
        // The expression is compiled and run against ViewData.Model on every call.
        EPiServer.Core.ContentReference? contentReference = expression.Compile().Invoke(htmlHelper.ViewData.Model);

        if (contentReference == null)
        {
            return HtmlString.Empty;
        }

        IDAMAssetIdentityResolver? identityResolver = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IDAMAssetIdentityResolver>();
        if (identityResolver == null)
        {
            return HtmlString.Empty;
        }

        // Exceptions from the service lookup or from identity resolution are not caught here, so
        // they reach the view.
        var assetIdentity = identityResolver.Get(contentReference);
        if (assetIdentity == null)
        {
            return HtmlString.Empty;
        }

        var assetId = assetIdentity.GetAssetId();
        // A null or non-GUID id gives empty content. An all-zero GUID is passed on to the shared
        // overload, which also returns empty content.
        if (!Guid.TryParse(assetId, out var damAssetId))
        {
            return HtmlString.Empty;
        }

        return await RenderTagWithMetadata(htmlHelper, damAssetId, assetIdentity);
    }

    public static async Task<IHtmlContent> RenderTagWithMetadata<TModel>(
        this IHtmlHelper<TModel> htmlHelper,
        System.Linq.Expressions.Expression<Func<TModel, Guid>> expression)
    {
        Guid damAssetId = expression.Compile().Invoke(htmlHelper.ViewData.Model);

        // No identity is available here, so a failure while fetching or rendering returns empty
        // content rather than fallback markup.
        return await RenderTagWithMetadata(htmlHelper, damAssetId, null);
    }

    private static async Task<IHtmlContent> RenderTagWithMetadata(
        this IHtmlHelper htmlHelper,
        Guid assetId,
        DAMAssetIdentity? assetIdentity)
    {
        if (assetId.Equals(Guid.Empty))
        {
            return HtmlString.Empty;
        }

        try
        {
            IDAMAssetMetadataService? metadataService = htmlHelper.ViewContext.HttpContext.RequestServices.GetRequiredService<IDAMAssetMetadataService>();

            if (metadataService == null)
            {
                return HtmlString.Empty;
            }

            Dictionary<string, object> metadata = await metadataService.GetAssetMetadata(assetId);

            if(metadata == null)
            {
                return HtmlString.Empty;
            }

            if (metadata.TryGetValue("mime_type", out var mimeType))
            {
                if(mimeType == null || mimeType.ToString() == null)
                {
                    return HtmlString.Empty;
                }

                return DAMAssetHtmlContentService.GetHtmlContent(metadata, mimeType.ToString());
            }
        }
        catch (Exception)
        {
            // Only the ContentReference overload supplies an identity, so only that overload gets
            // fallback markup built from the stored URI and title.
            if (assetIdentity != null)
            {
                return DAMAssetHtmlContentService.GetFallbackHtmlContent(assetIdentity);
            }

            return HtmlString.Empty;
        }

        // This is reached when the metadata has no "mime_type" key.
        return HtmlString.Empty;
    }
}
