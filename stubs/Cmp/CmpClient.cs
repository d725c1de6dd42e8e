// Replacement for the asset platform's client (and the platform behind it). Asset metadata is read
// from the JSON file that CmpClientOptions.AssetFile names (setting "Cmp:AssetFile"): an object
// from asset id to that asset's metadata object. Lineage trackings are kept in memory. An unknown
// asset or tracking id throws HttpRequestException with NotFound, as the HTTP client would.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Optimizely.Cmp.Client;

public class CmpClientOptions
{
    public string? AssetFile { get; set; }
}

public interface ICmpAssetClient
{
    Task<T?> GetAssetMetadataById<T>(Guid id);
}

public interface ICmpLineageClient
{
    Task<T?> Track<T>(string assetId, object payload);

    Task<T?> UnTrack<T>(string assetId, string trackingId, object? payload);
}

internal class CmpClient(IOptions<CmpClientOptions> options) : ICmpAssetClient, ICmpLineageClient
{
    private readonly ConcurrentDictionary<string, string> _trackings = new();

    public Task<T?> GetAssetMetadataById<T>(Guid id) => Task.FromResult(FindAsset(id.ToString()).Deserialize<T>());

    public Task<T?> Track<T>(string assetId, object payload)
    {
        FindAsset(assetId);
        var trackingId = Guid.NewGuid().ToString();
        _trackings[trackingId] = Key(assetId);
        return Task.FromResult(JsonSerializer.SerializeToElement(new { Id = trackingId, Message = "Tracked" }).Deserialize<T>());
    }

    public Task<T?> UnTrack<T>(string assetId, string trackingId, object? payload)
    {
        if (!_trackings.TryRemove(KeyValuePair.Create(trackingId, Key(assetId))))
        {
            throw NotFound($"Tracking {trackingId}");
        }

        return Task.FromResult<T?>(default);
    }

    private JsonElement FindAsset(string assetId)
    {
        var file = options.Value.AssetFile;
        var assets = string.IsNullOrEmpty(file) || !File.Exists(file)
            ? new Dictionary<string, JsonElement>()
            : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file))!;
        return assets.FirstOrDefault(a => Key(a.Key) == Key(assetId)).Value is { ValueKind: JsonValueKind.Object } asset
            ? asset
            : throw NotFound($"Asset {assetId}");
    }

    /// <summary>
    /// Asset ids that are GUIDs compare in any of their written forms.
    /// </summary>
    private static string Key(string id) => Guid.TryParse(id, out var guid) ? guid.ToString() : id;

    private static HttpRequestException NotFound(string what) => new($"{what} was not found.", null, HttpStatusCode.NotFound);
}

public static class CmpClientServiceCollectionExtensions
{
    public static IServiceCollection AddOptimizelyCmpClient(this IServiceCollection services, Action<CmpClientOptions>? configureOptions = null)
    {
        services.AddOptions<CmpClientOptions>().BindConfiguration("Cmp");
        if (configureOptions != null)
        {
            services.Configure(configureOptions);
        }

        services.AddSingleton<CmpClient>();
        services.AddSingleton<ICmpAssetClient>(s => s.GetRequiredService<CmpClient>());
        services.AddSingleton<ICmpLineageClient>(s => s.GetRequiredService<CmpClient>());
        return services;
    }
}
