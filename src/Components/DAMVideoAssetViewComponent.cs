/*
 * Renders a DAM video as an HTML5 video element with a single source, which uses the asset's URL,
 * is typed as MP4 and carries the content link as data-epi-content-id.
 */
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Web.Internal;
using EPiServer.Web.Mvc;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;


namespace EPiServer.Cms.WelcomeIntegration.UI.Components;

public class DAMVideoAssetViewComponent : PartialContentComponent<DAMVideoAsset>
{
    /// <summary>
    /// A null or blank URI gives an empty string, and an absolute URI is used unchanged. A relative
    /// URI is resolved through UrlResolver, falling back to the raw string, and then passed through
    /// UrlEncoder.Encode.
    /// </summary>
    private static string ContentUrl(Uri damUri)
    {
        if (damUri == null || string.IsNullOrWhiteSpace(damUri.ToString()))
        {
            return string.Empty;
        }

        if (damUri.IsAbsoluteUri)
        {
            return damUri.ToString();
        }

        return UrlEncoder.Encode(UrlResolver.Current.GetUrl(damUri.ToString()) ?? damUri.ToString());
    }

    protected override IViewComponentResult InvokeComponent(DAMVideoAsset currentContent)
        => new HtmlContentViewComponentResult(new HtmlString($"<video controls class='dam-video'><source src='{System.Net.WebUtility.HtmlEncode(ContentUrl(currentContent.DAMUrl))}' type='video/mp4' data-epi-content-id='{System.Net.WebUtility.HtmlEncode(currentContent.ContentLink?.ToString())}'/></video>"));
}
