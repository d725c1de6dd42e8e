/*
 * Checks how mapped assets turn into HTML. A saved page renders its image and video from the
 * metadata that the asset platform serves (the Site's asset file), and falls back to the identity
 * stored in the CMS when the platform lacks the asset. Further checks call the HTML service
 * directly: HTML chosen by MIME type, fallback HTML chosen by asset type, the asset id taken from
 * a URL, file names taken from URLs, and caching of metadata lookups.
 */
using System.Net;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI;
using EPiServer.Cms.WelcomeIntegration.UI.Helpers;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using Microsoft.AspNetCore.Html;
using Xunit;

namespace Tests;

public class RenderingTests
{
    /// <summary>
    /// Serves as the photo's asset id and as the last segment of its asset URL.
    /// </summary>
    private const string Photo = "6f1c2a8e-0d4b-4b7e-9a51-3c2d1e0f9a11";

    /// <summary>
    /// The platform's assets, keyed by asset id. The photo holds full metadata with a nested
    /// resolution object. The video's key is the id that its base64 URL segment yields in
    /// Asset_id_comes_from_the_last_url_segment, and it carries only url, mime_type and title.
    /// </summary>
    private static readonly Dictionary<string, object> Assets = new()
    {
        [Photo] = new Dictionary<string, object>
        {
            ["url"] = "https://cdn.test/photo.jpg", ["mime_type"] = "image/jpeg", ["title"] = "Photo", ["description"] = "Sea",
            ["alt_text"] = "Alt", ["image_resolution"] = new { height = 480, width = 640 }
        },
        ["0123456789abcdef0123456789abcdef"] = new { url = "https://cdn.test/clip.mp4", mime_type = "video/mp4", title = "Clip" }
    };

    [Fact]
    public async Task Page_renders_its_assets_from_live_metadata()
    {
        using var site = new Site();
        site.WriteAssets(Assets);
        var image = await site.Map($"https://cmp.test/assets/{Photo}", "Photo", "Image");
        var video = await site.Map("https://cmp.test/assets/Zz0wMTIzNDU2Nzg5YWJjZGVmMDEyMzQ1Njc4OWFiY2RlZg==", "Clip", "Video");
        // The page points at both mapped content items and also names the photo's asset id
        // directly.
        await site.SavePage(new { name = "home", image = image.GetProperty("contentLink").GetString(), video = video.GetProperty("contentLink").GetString(), assetId = Photo });

        var html = await site.CreateClient().GetStringAsync("/home/");

        // Counts come from Split: n occurrences give n + 1 pieces. So the sized img must appear
        // three times, and the video tag twice.
        const string img = "<img alt=\"Alt\" description=\"Sea\" height=\"480\" src=\"https://cdn.test/photo.jpg\" title=\"Photo\" width=\"640\"></img>";
        Assert.Equal(3, html.Split(img).Length - 1);
        Assert.Equal(2, html.Split("<video controls=\"\" title=\"Clip\"><source src=\"https://cdn.test/clip.mp4\"></source>").Length - 1);
        // Beside the sized copies, the page must also hold an img without size attributes and a
        // source that points at the asset platform URL with the video's MIME type.
        Assert.Contains("<img alt=\"Alt\" description=\"Sea\" src=\"https://cdn.test/photo.jpg\" title=\"Photo\"></img>", html);
        Assert.Contains("<source src='https://cmp.test/assets/Zz0wMTIzNDU2Nzg5YWJjZGVmMDEyMzQ1Njc4OWFiY2RlZg==' type='video/mp4'", html);
    }

    [Fact]
    public async Task Asset_the_platform_lacks_renders_from_the_stored_identity()
    {
        using var site = new Site();
        // No WriteAssets call here, so the asset file stays empty and the platform knows no asset.
        var image = await site.Map($"https://cmp.test/assets/{Photo}", "Photo", "Image");
        await site.SavePage(new { name = "home", image = image.GetProperty("contentLink").GetString(), assetId = Photo });

        var html = await site.CreateClient().GetStringAsync("/home/");

        // The fallback uses the platform URL as src and the stored title. It must appear twice,
        // plus the single-quoted img with class image-file.
        Assert.Equal(2, html.Split($"src=\"https://cmp.test/assets/{Photo}\" title=\"Photo\"></img>").Length - 1);
        Assert.Contains($"<img src='https://cmp.test/assets/{Photo}' alt='Photo' title='Photo' class='image-file' />", html);
    }

    /// <summary>
    /// Each case maps a MIME type to its HTML: image gives img, video gives video with controls and
    /// a fallback line, pdf gives a link that opens in a new tab, json gives a div, and text/plain
    /// gives nothing.
    /// </summary>
    [Theory]
    [InlineData("image/png", "<img alt=\"A\" description=\"D\" height=\"2\" src=\"u\" title=\"T\" width=\"3\"></img>")]
    [InlineData("video/mp4", "<video alt=\"A\" controls=\"\" description=\"D\" height=\"2\" title=\"T\" width=\"3\"><source src=\"u\"></source>Your browser does not support HTML5 video.\r\n</video>")]
    [InlineData("application/pdf", "<a alt=\"A\" description=\"D\" href=\"u\" target=\"_blank\" title=\"T\">T</a>")]
    [InlineData("application/json", "<div alt=\"A\" description=\"D\" title=\"T\">T</div>")]
    [InlineData("text/plain", "")]
    public void Html_follows_the_mime_type(string mimeType, string expected)
    {
        var metadata = new Dictionary<string, object>
        {
            ["url"] = "u", ["title"] = "T", ["description"] = "D", ["alt_text"] = "A", ["image_resolution"] = "{\"height\":2,\"width\":3}"
        };

        // The expected text is written with \r\n and converted to the platform's newline, because
        // the video fallback line ends in one.
        Assert.Equal(expected.Replace("\r\n", Environment.NewLine), Write(DAMAssetHtmlContentService.GetHtmlContent(metadata, mimeType)));
    }

    /// <summary>
    /// File renders as a titled div and Asset renders nothing. Image and video use the identity's
    /// URL as their source.
    /// </summary>
    [Theory]
    [InlineData(DAMAssetType.Image, "<img src=\"https://cmp.test/a\" title=\"T\"></img>")]
    [InlineData(DAMAssetType.Video, "<video controls=\"\" title=\"T\"><source src=\"https://cmp.test/a\"></source>Your browser does not support HTML5 video.\r\n</video>")]
    [InlineData(DAMAssetType.File, "<div title=\"T\">T</div>")]
    [InlineData(DAMAssetType.Asset, "")]
    public void Fallback_follows_the_asset_type(DAMAssetType type, string expected)
    {
        // The identity is built in memory, so no site is needed.
        var identity = new DAMAssetIdentity { DAMAssetUri = new Uri("https://cmp.test/a"), Metadata = new DAMMetadata("T", type) };

        Assert.Equal(expected.Replace("\r\n", Environment.NewLine), Write(DAMAssetHtmlContentService.GetFallbackHtmlContent(identity)));
    }

    /// <summary>
    /// A GUID segment is returned as written, case included. The base64 segment yields the
    /// 32-character id used as a key in Assets.
    /// </summary>
    [Theory]
    [InlineData("https://cmp.test/assets/6F1C2A8E-0D4B-4B7E-9A51-3C2D1E0F9A11", "6F1C2A8E-0D4B-4B7E-9A51-3C2D1E0F9A11")]
    [InlineData("https://cmp.test/assets/Zz0wMTIzNDU2Nzg5YWJjZGVmMDEyMzQ1Njc4OWFiY2RlZg==", "0123456789abcdef0123456789abcdef")]
    public void Asset_id_comes_from_the_last_url_segment(string url, string assetId)
        => Assert.Equal(assetId, new DAMAssetIdentity { DAMAssetUri = new Uri(url) }.GetAssetId());

    /// <summary>
    /// Without a title query, the name is the percent-decoded last segment without its extension:
    /// summer%20photo.jpg gives "summer photo". A title query wins over the segment.
    /// </summary>
    [Theory]
    [InlineData("https://cmp.test/assets/summer%20photo.jpg", "summer photo")]
    [InlineData("https://cmp.test/assets/123?title=Sunset", "Sunset")]
    public void File_name_prefers_the_title_query(string url, string fileName) => Assert.Equal(fileName, Helper.GetFileName(url));

    [Fact]
    public async Task Metadata_is_cached_and_an_unknown_asset_throws()
    {
        using var site = new Site();
        site.WriteAssets(Assets);
        var metadataService = site.Get<IDAMAssetMetadataService>();

        // After the first lookup the asset file is emptied. The second lookup must still succeed
        // and return the very same object, which proves it came from a cache.
        var first = await metadataService.GetAssetMetadata(Guid.Parse(Photo));
        site.WriteAssets(new Dictionary<string, object>());
        var second = await metadataService.GetAssetMetadata(Guid.Parse(Photo));

        Assert.Equal("Photo", second["title"].ToString());
        Assert.Same(first, second);
        // An id the platform lacks must throw HttpRequestException carrying NotFound.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => metadataService.GetAssetMetadata(Guid.NewGuid()));
        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
    }

    /// <summary>
    /// Renders the HTML content to a string with the default encoder so it can be compared as text.
    /// </summary>
    private static string Write(IHtmlContent content)
    {
        using var writer = new StringWriter();
        content.WriteTo(writer, System.Text.Encodings.Web.HtmlEncoder.Default);
        return writer.ToString();
    }
}
