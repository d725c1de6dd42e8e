/*
 * At startup, when the DAM UI is not enabled, removes the embedded XML localization provider
 * registered for this assembly. It reads each embedded provider's non-public Options property
 * through reflection and checks whether that provider's assembly list contains this assembly. The
 * first matching provider is removed by name. Nothing happens when the UI is enabled or the
 * localization service is not provider based.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Localization.XmlResources;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using System.Linq;
using System.Reflection;

namespace EPiServer.Cms.WelcomeIntegration.UI;

[ModuleDependency(typeof(InitializationModule))]
public class DAMUiInitializationModule : IInitializableModule
{
    public void Initialize(InitializationEngine context)
    {
        var options = context.Locate.Advanced.GetInstance<DAMUiOptions>();

        // A null options object gives false here, so it counts as disabled and the cleanup runs.
        if (options?.Enabled == true)
        {
            return;
        }

        //Do cleanup of embedded resources from DAM UI package
        if (context.Locate.LocalizationService() is not ProviderBasedLocalizationService localizationService)
        {
            return;
        }

        var providers = localizationService.ProviderList?.Where(x => x is EmbeddedXmlLocalizationProvider).ToArray();

        if (providers?.Length > 0)
        {
            foreach (var localizationProvider in providers)
            {
                // Options is not public, so it is read through reflection. A missing property or a
                // value of another type yields null, and that provider is skipped.
                var providerOptions = localizationProvider.GetType().GetProperty("Options", BindingFlags.NonPublic | BindingFlags.Instance)?
                    .GetValue(localizationProvider) as EmbeddedXmlLocalizationProviderOptions;

                if (providerOptions is null)
                {
                    continue;
                }

                var modules = providerOptions.Assemblies?.Where(x => x == typeof(DAMUiInitializationModule).Assembly).ToArray();

                if (modules?.Length > 0)
                {
                    localizationService.RemoveProvider(localizationProvider.Name);
                    // Stops after the first match, so at most one provider is removed.
                    break;
                }
            }
        }
    }

    public void Uninitialize(InitializationEngine context) { /* intentional left blank */ }
}
