/*
 * Registers the DAM UI. It adds the DAM core services and ensures the UI module appears once among
 * the protected modules. It then applies any option overrides, registers the metadata and tracking
 * services as singletons, and adds the CMP client with its optional settings.
 */
using EPiServer.Cms.WelcomeIntegration.UI;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;
using EPiServer.Shell.Modules;
using Optimizely.Cmp.Client;
using System;
using System.Linq;

namespace Microsoft.Extensions.DependencyInjection;

public static class DAMUiServiceColletionExtensions
{
    public static IServiceCollection AddDAMUi(
       this IServiceCollection services,
       Action<DAMUiOptions> configureOptions = null,
       Action<CmpClientOptions> cmpClientOptions = null)
    {
        services.AddDAMCore();

        services.Configure<ProtectedModuleOptions>(pm =>
        {
            // Names are compared without regard to case, so a second AddDAMUi call or an already
            // configured entry does not add a duplicate.
            if (!pm.Items.Any(i => i.Name.Equals(DAMUiConst.ModuleName, StringComparison.OrdinalIgnoreCase)))
            {
                pm.Items.Add(new ModuleDetails { Name = DAMUiConst.ModuleName });
            }
        });

        // Without a delegate, DAMUiOptions keeps the defaults set in its class.
        if (configureOptions != null)
        {
            services.Configure(configureOptions);
        }

        services.AddSingleton<IDAMAssetMetadataService, DAMAssetMetadataService>();
        services.AddSingleton<IDAMAssetTrackingService, DAMAssetTrackingService>();
        services.AddOptimizelyCmpClient(cmpClientOptions);
        return services;
    }
}
