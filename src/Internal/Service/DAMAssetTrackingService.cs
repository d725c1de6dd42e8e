using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;
using Optimizely.Cmp.Client;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;

public class DAMAssetTrackingService : IDAMAssetTrackingService
{
    private static readonly string DAMProviderKey = "dam";
    private readonly ILogger _logger;
    private readonly IdentityMappingService _identityMappingService;
    private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;
    private readonly ICmpLineageClient _damTrackingClient;
    private readonly IContentRepository _contentRepository;
    private readonly UrlResolver _urlResolver;

    internal record Tracking(string Id, string Message);

    /// <inheritdoc />
    public DAMAssetTrackingService(
        IdentityMappingService identityMappingService,
        IDAMAssetIdentityResolver damAssetIdentityResolver,
        ICmpLineageClient damTrackingClient,
        IContentRepository contentRepository,
        UrlResolver urlResolver,
        ILogger<DAMAssetTrackingService> logger)
    {
        _identityMappingService = identityMappingService;
        _damAssetIdentityResolver = damAssetIdentityResolver;
        _damTrackingClient = damTrackingClient;
        _contentRepository = contentRepository;
        _urlResolver = urlResolver;
        _logger = logger;
    }

    /// <summary>
    /// Save the tracking information to the database
    /// </summary>
    /// <param name="identity">The DAM Asset to save</param>
    /// <param name="trackingIds">List of tracking ids to save</param>
    /// <returns>The saved DAM asset</returns>
    protected virtual Task<DAMAssetIdentity> Save(DAMAssetIdentity identity, IList<TrackingData> trackingIds)
    {
        if (identity == null || identity.Metadata == null)
        {
            return Task.FromResult(identity);
        }

        var metadata = new DAMMetadata(identity.Metadata.Title, identity.Metadata.Type, trackingIds);
        var mappedIdentity =
            _identityMappingService.SaveMetadata(identity.ContentGuid, JsonSerializer.Serialize(metadata));
        return Task.FromResult(_damAssetIdentityResolver.Map(mappedIdentity));
    }

    /// <summary>
    /// Attempts to track a DAM Asset to referenced content items.
    /// </summary>
    /// <param name="identity">The DAM Asset to track the asset for</param>
    /// <param name="refs">A list of referenced content</param>
    /// <returns>A list of the tracked tracking ids</returns>
    protected virtual async Task<IList<TrackingData>> Add(DAMAssetIdentity identity,
        IList<(string ContentUrl, IContent)> refs)
    {
        if (!refs.Any())
        {
            // A null return, not an empty list, signals that there was nothing to track. Sync
            // checks for null before merging.
            return null;
        }

        var trackedList = new List<TrackingData>();
        var assetId = identity.GetAssetId();

        foreach (var @ref in refs)
        {
            try
            {
                var trackingResult = await _damTrackingClient
                    .Track<Tracking>(assetId, new { ContentUrl = @ref.ContentUrl, Provider = @ref.ContentUrl });
                // A reference whose response lacks an id is skipped, so it stays untracked and is
                // picked up again by the next sync.
                if (trackingResult == null || string.IsNullOrWhiteSpace(trackingResult.Id))
                {
                    _logger.LogError($"Return data is null or empty id when tracking {identity}.");
                    continue;
                }

                trackedList.Add(new TrackingData(@ref.Item2.ContentGuid.ToString(), @ref.ContentUrl,
                    trackingResult.Id));
            }
            catch (HttpRequestException e)
            {
                _logger.LogError(e, $"Something went wrong when tracking {identity}");
            }
        }

        return trackedList;
    }

    /// <summary>
    /// This method will return null if there are <see cref="removedList"/> is null or the count is less than 1.
    /// It will attempt to untrack a list of tracking ids based on the DAM Asset and all the tracking ids.
    /// Once complete return a list of sucessfully removed tracking ids.
    /// </summary>
    /// <param name="identity">The DAM Asset to remove the trackings for</param>
    /// <param name="removedList">A list of tracking ids that needs to be removed</param>
    /// <returns>A list of tracking ids that has been removed</returns>
    protected virtual async Task<IList<TrackingData>> Remove(DAMAssetIdentity identity,
        IList<TrackingData> removedList)
    {
        if (removedList == null || removedList.Count < 1)
        {
            return null;
        }

        var removedTrackingIds = new List<TrackingData>();
        var assetId = identity.GetAssetId();
        foreach (var record in removedList)
        {
            try
            {
                await _damTrackingClient.UnTrack<Tracking>(assetId, record.TrackingId, null);
                removedTrackingIds.Add(record);
            }
            catch (HttpRequestException e)
            {
                // A 404 means the remote platform no longer holds this tracking, so it counts as
                // removed and is dropped from storage. Other HTTP failures keep the record so a
                // later sync retries it.
                if (e.StatusCode.Equals(HttpStatusCode.NotFound))
                {
                    removedTrackingIds.Add(record);
                }
            }
        }

        return removedTrackingIds;
    }

    /// <inheritdoc />
    public virtual async Task<(IList<TrackingData> RemovedList, IList<TrackingData> TrackedList)> Sync(
        DAMAssetIdentity identity)
    {
        var currentTrackings = GetTrackings(identity);

        var refs = GetReferences(identity);

        // A stored tracking is removed when its content GUID or its URL no longer appears among
        // the current references, so a page whose URL changed loses its old tracking. The GUID and
        // URL matches are checked independently, not as a pair.
        var removedList = await Remove(identity, currentTrackings.Where(x =>
                !refs.Any(y => y.Item2.ContentGuid.ToString().Equals(x.ContentUsageGuid, StringComparison.OrdinalIgnoreCase)) ||
                !refs.Any(y => y.ContentUrl.Equals(x.ContentUri, StringComparison.OrdinalIgnoreCase)))
            .ToList());

        // A reference is registered when either its content GUID or its URL is missing from the
        // stored trackings. Added and removed sets are worked out from the same snapshot, so a
        // moved page is untracked under its old URL and tracked under its new one in one pass.
        var trackedList = await Add(identity, refs.Where(x =>
            !currentTrackings.Any(y => y.ContentUsageGuid.Equals(x.Item2.ContentGuid.ToString(), StringComparison.OrdinalIgnoreCase)) ||
            !currentTrackings.Any(y => x.ContentUrl.Equals(y.ContentUri, StringComparison.OrdinalIgnoreCase))).ToList());

        var trackingUpdated = false;
        if (removedList != null && removedList.Any())
        {
            // Trackings are filtered by tracking id, so a page tracked under other URLs keeps those
            // trackings. A page removed under its old URL and re-added under its new one keeps only
            // the newly tracked entry, because it is concatenated afterwards.
            currentTrackings = currentTrackings.Where(x => !removedList.Any(y => y.TrackingId == x.TrackingId)).ToList();
            trackingUpdated = true;
        }

        if (trackedList != null && trackedList.Any())
        {
            currentTrackings = currentTrackings.Concat(trackedList).ToList();
            trackingUpdated = true;
        }

        // Nothing is written unless at least one remote untrack or track succeeded. A sync where
        // every remote call failed leaves the stored metadata untouched.
        if (trackingUpdated)
        {
            await Save(identity, currentTrackings);
        }
        return (removedList, trackedList);
    }

    /// <summary>
    /// Return a list of DAM Assets from the database
    /// </summary>
    /// <param name="laterThan">Filter results that are later than this.</param>
    /// <returns>A list of DAM Assets</returns>
    protected virtual IEnumerable<DAMAssetIdentity> InternalList(DateTime? laterThan)
    {
        // With no cutoff, the minimum SQL datetime is passed so that every stored asset is listed.
        // Results come back oldest saved first.
        return _identityMappingService
            .List(DAMProviderKey, laterThan ?? System.Data.SqlTypes.SqlDateTime.MinValue.Value)
            .OrderBy(x => x.Saved).Select(x => _damAssetIdentityResolver.Map(x))
            .ToList();
    }

    /// <inheritdoc />
    public virtual IList<DAMAssetIdentity> GetSyncCandidates(DateTime? laterThan)
    {
        return InternalList(laterThan)
            .Where(x =>
            {
                var trackings = GetTrackings(x);
                var refs = GetReferences(x);

                // An asset is a candidate when exactly one of trackings and references is empty,
                // when some referencing content GUID or URL is not tracked, or when a tracking's
                // GUID no longer references the asset. The URL check uses Except with its default
                // case-sensitive comparison, while references are lowercased in GetReferences.
                return (trackings.Any() ^ refs.Any()) ||
                       refs.Select(y => y.Item2.ContentGuid.ToString()).Except(trackings.Select(z => z.ContentUsageGuid)).Any() ||
                       trackings.Any(t => !refs.Any(y => y.Item2.ContentGuid.ToString()
                           .Equals(t.ContentUsageGuid, StringComparison.OrdinalIgnoreCase))) ||
                       refs.Select(y => y.ContentUrl).Except(trackings.Select(z => z.ContentUri)).Any();
            })
            .ToList();
    }

    /// <inheritdoc cref="List"/>
    public virtual IList<TrackingData> GetTrackings(DAMAssetIdentity assetIdentity)
    {
        // This never returns null. An asset without metadata or trackings yields an empty list.
        return assetIdentity?.Metadata != null
            ? assetIdentity.Metadata.Trackings ?? new List<TrackingData>()
            : new List<TrackingData>();
    }

    /// <summary>
    /// Gets all references where the DAM asset is being used.
    /// If the asset is being used in a block it will attempt to figure out where the block is being used.
    /// </summary>
    /// <param name="identity">The DAM asset to search for</param>
    /// <returns>List of references</returns>
    protected virtual IList<(string ContentUrl, IContent)> GetReferences(DAMAssetIdentity identity)
    {
        var references = new List<ReferenceInformation>();
        var process =
            new Queue<ReferenceInformation>(_contentRepository.GetReferencesToContent(identity.ContentLink, false));
        var contentReferences = new List<(string ContentUrl, IContent)>();
        try
        {
            while (process.Count > 0)
            {
                var current = process.Dequeue();

                try
                {
                    // Is property on page or other contentdata
                    if (_contentRepository.Get<IContent>(current.OwnerID, current.OwnerLanguage) is PageData)
                    {
                        references.Add(current);
                        continue;
                    }

                    foreach (var extra in _contentRepository.GetReferencesToContent(current.OwnerID, false))
                    {
                        // An owner already recorded by ID and language is not queued again. This
                        // keeps a block that is referenced from several places from being expanded
                        // repeatedly.
                        if (!references.Any(y => y.OwnerID.Equals(extra.OwnerID) &&
                                                 y.OwnerLanguage.Equals(extra.OwnerLanguage)))
                        {
                            process.Enqueue(extra);
                        }
                    }
                }
                catch (Exception e)
                {
                    // If the owner or its own references cannot be read, the owner is not added to
                    // the results, so that path contributes no usage.
                    _logger.LogWarning(e,
                        $"Something went wrong when GetReferencesToContent for {current.OwnerName} with {current.OwnerID} in {current.OwnerLanguage} inside GetReferences");
                    continue;
                }

                // Non-page owners are still added here. They only end up in the result if they
                // resolve to a URL below.
                references.Add(current);
            }

            // Remove duplicates
            foreach (var reference in references
                         .GroupBy(x => new {x.OwnerID, x.OwnerLanguage})
                         .Select(g => g.FirstOrDefault())
                         .Where(x => x != null))
            {
                try
                {
                    var content = _contentRepository.Get<IContent>(reference.OwnerID, reference.OwnerLanguage);

                    // Content in the trash still reports references, but it is not treated as a
                    // usage.
                    if (content.IsDeleted)
                    {
                        continue;
                    }

                    var contentUrl = _urlResolver.GetUrl(content);
                    // Content without a URL, such as a block that is not routable, is dropped
                    // here. A URL already seen is also skipped, so several language versions that
                    // resolve to the same URL produce a single entry.
                    if (string.IsNullOrWhiteSpace(contentUrl) || contentReferences.Any(x => x.ContentUrl.Equals(contentUrl, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    // URLs are stored lowercased so they compare consistently with the
                    // case-insensitive matches in Sync.
                    contentReferences.Add((contentUrl.ToLowerInvariant(), content));
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e,
                        $"Something went wrong when get content for {reference.OwnerName} with {reference.OwnerID} in {reference.OwnerLanguage} inside GetReferences");
                }
            }
        }
        catch (Exception e)
        {
            // Any unexpected failure returns whatever references were collected so far, possibly
            // none. Sync may then untrack usages that are still valid.
            _logger.LogError(e, "Something went wrong when get reference to DAM Asset: {identity}", identity);
        }

        return contentReferences;
    }
}
