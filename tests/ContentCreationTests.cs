/*
 * Posts assets to the content creation store of an in-memory Site and checks the content item,
 * links, identity and stored metadata that each post produces, and that posting the same URL twice
 * gives the same content GUID. An empty or relative URL must be refused with 400 and leave no
 * identity behind. When the resolver maps nothing, the store must answer 400 and post a
 * notification, which the test reads back through /notifications.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Tests;

public class ContentCreationTests
{
    /// <summary>
    /// Each case pairs the posted assetType string with the content class it must produce: Image
    /// gives DAMImageAsset, Video gives DAMVideoAsset and File gives the plain DAMAsset.
    /// </summary>
    [Theory]
    [InlineData("Image", "https://cmp.test/assets/6f1c2a8e-0d4b-4b7e-9a51-3c2d1e0f9a11", typeof(DAMImageAsset))]
    [InlineData("Video", "https://cmp.test/assets/Zz0wMTIzNDU2Nzg5YWJjZGVmMDEyMzQ1Njc4OWFiY2RlZg==", typeof(DAMVideoAsset))]
    [InlineData("File", "https://cmp.test/assets/doc.pdf", typeof(DAMAsset))]
    public async Task Posted_asset_becomes_one_content_item(string assetType, string url, Type contentType)
    {
        using var site = new Site();

        var mapped = await site.Map(url, "Title", assetType);
        // This is the same post a second time; the check further down requires it to return the
        // first item's GUID rather than a new one.
        var again = await site.Map(url, "Title", assetType);

        var contentLink = ContentReference.Parse(mapped.GetProperty("contentLink").GetString()!);
        var asset = site.Get<IContentRepository>().Get<DAMAsset>(contentLink);
        Assert.Equal(contentType, asset.GetType());
        Assert.Equal(("Title", new Uri(url)), (asset.Name, asset.DAMUrl));
        Assert.Equal(asset.ContentGuid.ToString(), mapped.GetProperty("contentGuid").GetString());
        // Both expected paths follow the stub resolvers: the permanent link is
        // /link/{guid:N}.aspx, and a media item's path is /media/{guid:N}/{escaped name}; "Title"
        // needs no escaping.
        Assert.Equal($"/link/{asset.ContentGuid:N}.aspx", mapped.GetProperty("permanentLinkUrl").GetString());
        Assert.Equal($"/media/{asset.ContentGuid:N}/Title", mapped.GetProperty("contentPath").GetString());
        Assert.Equal(mapped.GetProperty("contentGuid").GetString(), again.GetProperty("contentGuid").GetString());
        // The identity is looked up by content link. Its metadata JSON must hold the title, and
        // the type that Enum.Parse gives for the posted string, under provider "dam".
        var identity = site.Get<IdentityMappingService>().Get(contentLink)!;
        Assert.Equal(("dam", "Title", Enum.Parse<DAMAssetType>(assetType)), (identity.ProviderName,
            JsonSerializer.Deserialize<DAMMetadata>(identity.Metadata!)!.Title, JsonSerializer.Deserialize<DAMMetadata>(identity.Metadata!)!.Type));
    }

    /// <summary>
    /// An empty URL is reported as missing. Both a bare relative path and a rooted one count as
    /// invalid, since neither is an absolute URI.
    /// </summary>
    [Theory]
    [InlineData("", "'externalUrl' must be specified")]
    [InlineData("assets/photo.jpg", "'externalUrl' must be valid URI")]
    [InlineData("/assets/photo.jpg", "'externalUrl' must be valid URI")]
    public async Task Missing_or_relative_url_answers_400_and_creates_nothing(string externalUrl, string error)
    {
        using var site = new Site();

        var response = await site.CreateClient().PostAsJsonAsync(Site.StoreRoute, new { externalUrl, title = "Photo" });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains(error, await response.Content.ReadAsStringAsync());
        // The dam provider must hold no identity at all, so a refused post has mapped nothing.
        Assert.Empty(site.Get<IdentityMappingService>().List("dam", DateTime.MinValue));
    }

    [Fact]
    public async Task Failed_mapping_answers_400_and_notifies_the_editor()
    {
        // The resolver is replaced so that mapping fails for every URL.
        using var site = new Site(services => services.AddSingleton<IDAMAssetIdentityResolver, UnmappableResolver>());
        var client = site.CreateClient();

        // The title query value (Sunset) becomes the notification subject, and the full URL, query
        // included, appears in the error text.
        var response = await client.PostAsJsonAsync(Site.StoreRoute, new { externalUrl = "https://cmp.test/assets/photo.jpg?title=Sunset", assetType = "Image" });
        var notification = Assert.Single(await client.GetFromJsonAsync<JsonElement[]>("/notifications") ?? []);

        // The response body must match this text exactly, and the same text is wrapped in a div
        // for the notification content, so any change to the message breaks both asserts.
        const string error = "https://cmp.test/assets/photo.jpg?title=Sunset could not mapped to Optimizely's identity";
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(error, await response.Content.ReadAsStringAsync());
        Assert.Equal("Sunset", notification.GetProperty("subject").GetString());
        Assert.Equal($"<div class='dojoxEllipsis dijitInline'>{error}</div>", notification.GetProperty("content").GetString());
    }

    /// <summary>
    /// Both lookups return null. Map throws, so the test fails loudly if the store ever reaches it.
    /// </summary>
    private class UnmappableResolver : IDAMAssetIdentityResolver
    {
        public DAMAssetIdentity? Get(ContentReference contentLink) => null;

        public DAMAssetIdentity? Get(Uri externalUrl, string metadataJson, bool createMissing) => null;

        public DAMAssetIdentity Map(MappedIdentity mappedIdentity) => throw new NotSupportedException();
    }
}
