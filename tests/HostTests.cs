/*
 * Starts the example site and checks how the add-on is wired into the host: its services resolve,
 * the shell module serves its settings from configuration, and the video asset's UI descriptor is
 * served. It also checks that the Cms:Enabled setting decides whether the tracking job and
 * notification formatter show the add-on's texts or fall back to the job class name and the
 * missing-text marker.
 */
using System.Net.Http.Json;
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI;
using EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;
using EPiServer.Cms.WelcomeIntegration.UI.Models;
using EPiServer.Framework.Serialization;
using EPiServer.Notification;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Optimizely.Cmp.Client;
using Xunit;

namespace Tests;

public class HostTests
{
    [Fact]
    public void Site_starts_with_the_services_AddDAMUi_registers()
    {
        using var site = new Site();
        // CreateClient starts the in-memory host, so the services below are resolved from the
        // built container.
        site.CreateClient();

        Assert.NotNull(site.Get<IDAMAssetMetadataService>());
        Assert.NotNull(site.Get<IDAMAssetTrackingService>());
        Assert.NotNull(site.Get<IDAMAssetIdentityResolver>());
        Assert.NotNull(site.Get<ICmpAssetClient>());
        Assert.NotNull(site.Get<ICmpLineageClient>());
    }

    [Fact]
    public async Task Shell_module_serves_the_settings_from_configuration()
    {
        // AddDAMUi runs here on top of the site's own setup. The Assert.Single on the protected
        // module list therefore needs a second registration not to add a duplicate entry. The
        // endpoint value contains ':' but no '=', so Site's key=value split keeps it whole.
        using var site = new Site(services => services.AddDAMUi(), "Cms:Settings:Welcome:Endpoint=http://127.0.0.1:1");

        var module = await site.CreateClient().GetFromJsonAsync<JsonElement>("/modules/" + DAMUiConstName);
        var welcome = module.GetProperty("options").GetProperty("settings").GetProperty("Welcome");

        Assert.Single(site.Get<IOptions<ProtectedModuleOptions>>().Value.Items, i => i.Name == DAMUiConstName);
        Assert.Equal("http://127.0.0.1:1", welcome.GetProperty("Endpoint").GetString());
        // The store name must match the suffix of Site.StoreRoute, which the client uses to post
        // assets.
        Assert.Equal("episervercmsdamcontentcreation", welcome.GetProperty("StoreName").GetString());
        // AvailableTypes is served as one comma-joined string of lowercased full type names, the
        // same form as a descriptor's TypeIdentifier.
        Assert.Equal(string.Join(",", site.Get<DAMUiOptions>().AvailableTypes.Select(t => t.FullName!.ToLowerInvariant())),
            welcome.GetProperty("AvailableTypes").GetString());
        // The asset types must list every DAMAssetType name, in enum declaration order.
        Assert.Equal(Enum.GetNames<DAMAssetType>(), module.GetProperty("assetTypes").EnumerateArray().Select(t => t.GetProperty("name").GetString()));
    }

    [Fact]
    public async Task Video_asset_descriptor_is_served()
    {
        using var site = new Site();

        // Exactly one descriptor may be registered, the one for the video asset.
        var descriptor = Assert.Single(await site.CreateClient().GetFromJsonAsync<JsonElement[]>("/uidescriptors") ?? []);

        Assert.Equal("episerver.cms.welcomeintegration.core.internal.damvideoasset", descriptor.GetProperty("typeIdentifier").GetString());
        // The base type is IContentMedia, lowercased like every type identifier. Form editing is
        // the default view and on-page editing is the only disabled view.
        Assert.Equal("episerver.core.icontentmedia", descriptor.GetProperty("baseTypeIdentifier").GetString());
        Assert.Equal("formedit", descriptor.GetProperty("defaultView").GetString());
        Assert.Equal("onpageedit", Assert.Single(descriptor.GetProperty("disabledViews").EnumerateArray()).GetString());
    }

    /// <summary>
    /// With Cms:Enabled=false the job is listed under its class name and the formatter's success
    /// text begins with the missing-text marker, so the add-on's localized texts are absent.
    /// </summary>
    [Theory]
    [InlineData("true", "DAM asset tracking", "The asset was added to the CMS.")]
    [InlineData("false", "DamTrackingJob", "[Missing text")]
    public async Task Enabled_switch_keeps_or_removes_the_add_on_texts(string enabled, string jobName, string successText)
    {
        using var site = new Site(null, "Cms:Enabled=" + enabled);

        var job = Assert.Single(await site.CreateClient().GetFromJsonAsync<JsonElement[]>("/jobs") ?? []);
        // Of all registered formatters, the one that claims Helper.ChannelName is used.
        var formatter = site.Get<IEnumerable<IUserNotificationFormatter>>().Single(f => f.SupportedChannelNames.Contains(Helper.ChannelName));
        var message = await formatter.FormatUserMessageAsync(new UserNotificationMessage
        {
            ChannelName = Helper.ChannelName,
            Recipient = new NotificationUser("editor"),
            Content = site.Get<IObjectSerializer>().Serialize(new DamContentCreationResult { FileName = "photo" })
        });

        Assert.Equal(jobName, job.GetProperty("name").GetString());
        Assert.Contains(successText, message!.Content);
    }

    private const string DAMUiConstName = "EPiServer.Cms.WelcomeIntegration.UI";
}
