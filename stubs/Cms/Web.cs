// Stand-in for the CMS host's URL handling, routing and partial content rendering: plain, with only
// the members the add-on calls. Pages and media get a path; other content gets none.
using System.Collections.Specialized;
using System.Web;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ViewComponents;

namespace EPiServer
{
    public class UrlBuilder
    {
        public UrlBuilder(string url)
        {
            var query = url.IndexOf('?');
            Path = query < 0 ? url : url[..query];
            QueryCollection = HttpUtility.ParseQueryString(query < 0 ? "" : url[(query + 1)..]);
            if (Uri.TryCreate(Path, UriKind.Absolute, out var uri))
            {
                Path = uri.LocalPath;
            }
        }

        public string Path { get; }

        public NameValueCollection QueryCollection { get; }
    }
}

namespace EPiServer.Web
{
    /// <summary>
    /// The host's own module, which the add-on's modules depend on.
    /// </summary>
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context) { }

        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web.Internal
{
    public static class UrlEncoder
    {
        public static string Encode(string url) => HttpUtility.UrlPathEncode(url);
    }
}

namespace EPiServer.Web.Routing
{
    public interface IUrlResolver
    {
        string? GetUrl(ContentReference contentLink);
    }

    public class UrlResolver(IContentRepository contentRepository) : IUrlResolver
    {
        public static UrlResolver Current => ServiceLocator.Current.GetInstance<UrlResolver>();

        /// <summary>
        /// A URL that is not a content URL stays as it is.
        /// </summary>
        public virtual string? GetUrl(string classicUrl) => classicUrl;

        public virtual string? GetUrl(IContent content) => content switch
        {
            PageData => $"/{Uri.EscapeDataString(content.Name)}/",
            MediaData => $"/media/{content.ContentGuid:N}/{Uri.EscapeDataString(content.Name ?? "")}",
            _ => null
        };

        public string? GetUrl(ContentReference contentLink) => GetUrl(contentRepository.Get<IContent>(contentLink));
    }

    public record PermanentLinkMap(Guid Guid, string PermanentLinkUrl);

    public interface IPermanentLinkMapper
    {
        PermanentLinkMap? Find(ContentReference contentLink);
    }

    internal class PermanentLinkMapper(IContentRepository contentRepository) : IPermanentLinkMapper
    {
        public PermanentLinkMap? Find(ContentReference contentLink)
        {
            var guid = contentRepository.Get<IContent>(contentLink).ContentGuid;
            return new PermanentLinkMap(guid, $"/link/{guid:N}.aspx");
        }
    }

    public class EditUrlResolver { }
}

namespace EPiServer.Web.Mvc
{
    /// <summary>
    /// The partial template of a content type, chosen by the host for content of type T.
    /// </summary>
    public abstract class PartialContentComponent<T> : ViewComponent where T : IContent
    {
        public IViewComponentResult Invoke(T currentContent) => InvokeComponent(currentContent);

        protected abstract IViewComponentResult InvokeComponent(T currentContent);
    }
}

namespace EPiServer.Web.Mvc.Html
{
    public static class ContentRenderingExtensions
    {
        /// <summary>
        /// Renders the content through the partial template of its type or, failing that, of its
        /// nearest base type; nothing when there is none.
        /// </summary>
        public static async Task<IHtmlContent> RenderContentAsync(this IViewComponentHelper component, ContentReference? contentLink)
        {
            if (contentLink == null)
            {
                return HtmlString.Empty;
            }

            var content = ServiceLocator.Current.GetInstance<IContentRepository>().Get<IContent>(contentLink);
            var templates = ServiceLocator.Current.GetInstance<IViewComponentDescriptorCollectionProvider>().ViewComponents.Items;
            for (var type = content.GetType(); typeof(IContent).IsAssignableFrom(type); type = type.BaseType!)
            {
                var template = templates.FirstOrDefault(t => t.TypeInfo.BaseType == typeof(PartialContentComponent<>).MakeGenericType(type));
                if (template != null)
                {
                    return await component.InvokeAsync(template.TypeInfo, new { currentContent = content });
                }
            }

            return HtmlString.Empty;
        }
    }
}
