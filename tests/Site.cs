/*
 * Hosts the example site in memory for tests. Each Site gets its own temporary asset file, passed
 * as Cmp:AssetFile, plus key=value settings and service overrides applied after the site's own
 * registrations. Map and SavePage drive the site over HTTP and throw on any non-success status.
 * Test parallelization is turned off for the whole assembly.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>
/// The example site, started in memory with an asset file of the test's own and, where given,
/// settings and replaced services.
/// </summary>
public sealed class Site(Action<IServiceCollection>? services = null, params string[] settings) : WebApplicationFactory<Program>
{
    public const string StoreRoute = "/stores/episervercmsdamcontentcreation";
    /// <summary>
    /// Created empty when the Site is built and deleted in Dispose, so a test that writes no assets
    /// gets an empty file.
    /// </summary>
    private readonly string _assetFile = Path.GetTempFileName();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("Cmp:AssetFile", _assetFile);
        foreach (var setting in settings)
        {
            // Each setting has the form key=value, for example Cms:Enabled=false.
            builder.UseSetting(setting.Split('=')[0], setting.Split('=')[1]);
        }

        // Without overrides, an empty action leaves the site's services as registered.
        builder.ConfigureTestServices(services ?? (_ => { }));
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Asset id to metadata, as the asset platform holds it.
    /// </summary>
    public void WriteAssets(object assets) => File.WriteAllText(_assetFile, JsonSerializer.Serialize(assets));

    public async Task<JsonElement> Map(string externalUrl, string title, string assetType)
    {
        var response = await CreateClient().PostAsJsonAsync(StoreRoute, new { externalUrl, title, assetType });
        // A 400 throws here, so failure cases post through CreateClient themselves.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    public async Task SavePage(object page) => (await CreateClient().PostAsJsonAsync("/pages", page)).EnsureSuccessStatusCode();

    protected override void Dispose(bool disposing)
    {
        // The host is disposed before the asset file is removed.
        base.Dispose(disposing);
        File.Delete(_assetFile);
    }
}
