/*
 * Checks asset usage tracking. The scheduled job, run over HTTP, and IDAMAssetTrackingService.Sync
 * report each page that uses a mapped asset to the lineage client and keep a TrackingData (page
 * GUID, URL, tracking id) in the identity's metadata. Sync also untracks entries that no longer
 * match a usage. The cases cover a renamed page, usage through a block, a page with a stale URL,
 * an owner that fails to load, and untrack failures by HTTP status.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;
using EPiServer.Core;
using Example;
using Microsoft.Extensions.DependencyInjection;
using Optimizely.Cmp.Client;
using Xunit;

namespace Tests;

public class TrackingTests
{
    private const string Photo = "6f1c2a8e-0d4b-4b7e-9a51-3c2d1e0f9a11";
    /// <summary>
    /// The job is addressed by its GUID.
    /// </summary>
    private const string JobRoute = "/jobs/4b52d829-5c5e-4fea-9af0-c6a09805fefe";

    [Fact]
    public async Task Job_tells_the_platform_where_an_asset_is_used()
    {
        using var site = new Site();
        var client = site.CreateClient();
        site.WriteAssets(new Dictionary<string, object> { [Photo] = new { url = "https://cdn.test/photo.jpg" } });
        var contentLink = (await site.Map($"https://cmp.test/assets/{Photo}", "Photo", "Image")).GetProperty("contentLink").GetString();
        await site.SavePage(new { name = "Home", image = contentLink });

        // The first run tracks the Home page's usage. The second finds nothing to sync (0/0). Once
        // Home is saved without its image, the third run syncs one item and removes the tracking.
        var first = await (await client.PostAsync(JobRoute, null)).Content.ReadFromJsonAsync<JsonElement>();
        var tracking = Assert.Single(Trackings(site, contentLink!));
        var second = await (await client.PostAsync(JobRoute, null)).Content.ReadFromJsonAsync<JsonElement>();
        await site.SavePage(new { name = "Home" });
        var third = await (await client.PostAsync(JobRoute, null)).Content.ReadFromJsonAsync<JsonElement>();

        Assert.Equal("Finished Sync Task for 1/1 items.", first.GetProperty("result").GetString()!.Trim());
        Assert.Contains("Items count 1", first.GetProperty("messages").EnumerateArray().Select(m => m.GetString()));
        // The page's reference is looked up by name to get its GUID.
        var home = site.Get<IContentRepository>().Get<IContent>(site.Get<PageNames>()["Home"]);
        // The URL is recorded as "/home/" for the page named Home.
        Assert.Equal((home.ContentGuid.ToString(), "/home/"), (tracking.ContentUsageGuid, tracking.ContentUri));
        Assert.False(string.IsNullOrEmpty(tracking.TrackingId));
        Assert.Equal("Finished Sync Task for 0/0 items.", second.GetProperty("result").GetString()!.Trim());
        Assert.Equal("Finished Sync Task for 1/1 items.", third.GetProperty("result").GetString()!.Trim());
        Assert.Empty(Trackings(site, contentLink!));
    }

    [Fact]
    public async Task Moved_page_is_untracked_under_its_old_url_and_tracked_under_the_new()
    {
        using var site = new Site();
        var identity = MapPhoto(site, new DAMMetadata("Photo", DAMAssetType.Image));
        // A page without the image is never a sync candidate; only the page using the asset is.
        site.Get<IContentRepository>().Save(new ExamplePage { Name = "Unused" });
        var page = new ExamplePage { Name = "Old", Image = identity.ContentLink };
        site.Get<IContentRepository>().Save(page);
        var tracking = site.Get<IDAMAssetTrackingService>();

        Assert.Single(tracking.GetSyncCandidates(null));
        await tracking.Sync(identity);
        Assert.Empty(tracking.GetSyncCandidates(null));
        // Renaming the page changes its URL, which makes the asset a candidate again.
        page.Name = "New";
        site.Get<IContentRepository>().Save(page);
        var candidate = Assert.Single(tracking.GetSyncCandidates(null));
        var (removed, tracked) = await tracking.Sync(candidate);

        // Sync returns the removed and the newly tracked entries separately: the old URL is
        // untracked and the new one is tracked.
        Assert.Equal("/old/", Assert.Single(removed).ContentUri);
        Assert.Equal("/new/", Assert.Single(tracked).ContentUri);
        Assert.Equal("/new/", Assert.Single(Trackings(site, identity.ContentLink.ToString())).ContentUri);
    }

    [Fact]
    public async Task Usage_through_a_block_counts_for_the_page_that_holds_it()
    {
        using var site = new Site();
        var identity = MapPhoto(site, new DAMMetadata("Photo", DAMAssetType.Image));
        var repository = site.Get<IContentRepository>();
        // The block is plain ContentData with no URL of its own. Its usage must be reported under
        // the landing page that holds it, with that page's GUID and URL.
        var block = repository.Save(new TeaserBlock { Name = "Teaser", Image = identity.ContentLink });
        var page = new LandingPage { Name = "Landing", Teaser = block };
        repository.Save(page);

        var (_, tracked) = await site.Get<IDAMAssetTrackingService>().Sync(identity);

        Assert.Equal((page.ContentGuid.ToString(), "/landing/"), (Assert.Single(tracked).ContentUsageGuid, tracked[0].ContentUri));
    }

    [Fact]
    public async Task Untracking_one_url_of_a_page_keeps_its_other_trackings()
    {
        using var site = new Site();
        // The GUID is set before saving so the tracking data can name the page up front.
        var page = new ExamplePage { Name = "Home", ContentGuid = Guid.NewGuid() };
        var current = new TrackingData(page.ContentGuid.ToString(), "/home/", "t1");
        // The page has two trackings: t1 for its current URL and t2 for a stale one. After Sync
        // only t1 remains, unchanged (record equality), so a current entry is kept as it is rather
        // than tracked again.
        var identity = MapPhoto(site, new DAMMetadata("Photo", DAMAssetType.Image, [current, new TrackingData(current.ContentUsageGuid, "/old/", "t2")]));
        page.Image = identity.ContentLink;
        site.Get<IContentRepository>().Save(page);

        await site.Get<IDAMAssetTrackingService>().Sync(identity);

        Assert.Equal(current, Assert.Single(Trackings(site, identity.ContentLink.ToString())));
    }

    [Fact]
    public async Task An_owner_that_cannot_be_loaded_leaves_the_other_usages_tracked()
    {
        // Wraps the repository that the site registered. Its implementation type comes from the
        // service list, and an instance is created with ActivatorUtilities before being passed to
        // RepositoryFailingFor.
        using var site = new Site(services => services.AddSingleton<IContentRepository>(s => new RepositoryFailingFor("Broken",
            (IContentRepository)ActivatorUtilities.CreateInstance(s, services.First(d => d.ServiceType == typeof(IContentRepository)).ImplementationType!))));
        var identity = MapPhoto(site, new DAMMetadata("Photo", DAMAssetType.Image));
        site.Get<IContentRepository>().Save(new ExamplePage { Name = "Broken", Image = identity.ContentLink });
        site.Get<IContentRepository>().Save(new ExamplePage { Name = "Home", Image = identity.ContentLink });

        var (_, tracked) = await site.Get<IDAMAssetTrackingService>().Sync(identity);

        // The page that fails to load is skipped, and Home is still tracked.
        Assert.Equal("/home/", Assert.Single(tracked).ContentUri);
    }

    /// <summary>
    /// Untrack ends in NotFound or 500. NotFound drops the record (one removed, none kept); 500
    /// keeps it (none removed, one kept).
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.NotFound, 0)]
    [InlineData(HttpStatusCode.InternalServerError, 1)]
    public async Task Untrack_failure_drops_the_record_only_when_the_platform_lacks_it(HttpStatusCode status, int kept)
    {
        using var site = new Site(services => services.AddSingleton<ICmpLineageClient>(new FailingLineageClient(status)));
        // The tracking names a random page at /gone/ that no content uses, so Sync must try to
        // untrack it.
        var metadata = new DAMMetadata("Photo", DAMAssetType.Image, [new TrackingData(Guid.NewGuid().ToString(), "/gone/", "t1")]);
        var identity = MapPhoto(site, metadata);

        var (removed, _) = await site.Get<IDAMAssetTrackingService>().Sync(identity);

        Assert.Equal(1 - kept, removed.Count);
        Assert.Equal(kept, Trackings(site, identity.ContentLink.ToString()).Count);
    }

    /// <summary>
    /// Maps the photo that the platform holds, as the content creation store does.
    /// </summary>
    private static DAMAssetIdentity MapPhoto(Site site, DAMMetadata metadata)
    {
        // The photo must exist on the platform before the resolver is asked to create its
        // identity, which is why createMissing is true.
        site.WriteAssets(new Dictionary<string, object> { [Photo] = new { url = "https://cdn.test/photo.jpg" } });
        return site.Get<IDAMAssetIdentityResolver>().Get(new Uri($"https://cmp.test/assets/{Photo}"), JsonSerializer.Serialize(metadata), true)!;
    }

    private static IList<TrackingData> Trackings(Site site, string contentLink)
        => site.Get<IDAMAssetIdentityResolver>().Get(ContentReference.Parse(contentLink))!.Metadata!.Trackings ?? [];

    public class TeaserBlock : ContentData
    {
        public ContentReference? Image { get; set; }
    }

    public class LandingPage : PageData
    {
        public ContentReference? Teaser { get; set; }
    }

    /// <summary>
    /// Only the overload that takes a culture fails, for content with the given name; that check
    /// loads the item through the plain overload first. Every other member passes straight through.
    /// </summary>
    private class RepositoryFailingFor(string name, IContentRepository repository) : IContentRepository
    {
        public T Get<T>(ContentReference contentLink) where T : IContent => repository.Get<T>(contentLink);

        public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContent
            => repository.Get<T>(contentLink).Name == name ? throw new InvalidOperationException("Cannot load") : repository.Get<T>(contentLink, language);

        public ContentReference Save(IContent content) => repository.Save(content);

        public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents)
            => repository.GetReferencesToContent(contentLink, includeDescendents);
    }

    private class FailingLineageClient(HttpStatusCode status) : ICmpLineageClient
    {
        /// <summary>
        /// Track throws if reached, since these cases only expect untracking.
        /// </summary>
        public Task<T?> Track<T>(string assetId, object payload) => throw new NotSupportedException();

        /// <summary>
        /// Every untrack attempt fails with the status chosen by the test.
        /// </summary>
        public Task<T?> UnTrack<T>(string assetId, string trackingId, object? payload) => throw new HttpRequestException("Failed", null, status);
    }
}
