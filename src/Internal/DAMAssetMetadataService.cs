/*
 * Fetches an asset's metadata from the CMP asset client and caches it in memory under the asset
 * id's string form. Each entry expires after the configured AssetMetadataCacheExpiration.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Optimizely.Cmp.Client;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal;

internal class DAMAssetMetadataService : IDAMAssetMetadataService
{
    private readonly IMemoryCache _cache;
    private readonly IOptions<DAMUiOptions> _damUiOptions;
    private readonly ICmpAssetClient _cmpAssetApi;

    public DAMAssetMetadataService(ICmpAssetClient cmpAssetApi, IMemoryCache cache, IOptions<DAMUiOptions> damUiOptions)
    {
        _cmpAssetApi = cmpAssetApi;
        _cache = cache;
        _damUiOptions =damUiOptions;
    }
    public async Task<Dictionary<string, object>?> GetAssetMetadata(Guid id)
    {
        // A null result from the client is cached as null too, and callers then get an empty
        // dictionary instead of null.
        return await _cache.GetOrCreateAsync(id.ToString(), async entry =>
        {
            var assetMetadata = await _cmpAssetApi.GetAssetMetadataById<Dictionary<string, object>?>(id);
            // The expiration is read from options on each cache miss, so a changed setting applies
            // to new entries only.
            entry.AbsoluteExpirationRelativeToNow = _damUiOptions.Value.AssetMetadataCacheExpiration;

            return assetMetadata;
        }) ?? new Dictionary<string, object>();
    }
}
