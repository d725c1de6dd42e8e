/*
 * Shell module whose client view model carries the DAM UI options and the list of DAM asset types.
 * CreateViewModel fetches DAMUiOptions from the service locator and hands them to
 * DamUiModuleViewModel. The view model rewrites each Settings entry's AvailableTypes string from
 * the options' type list before exposing the options. The asset types are built from every
 * DAMAssetType enum value as name and value pairs.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.Framework.Web.Resources;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Cms.WelcomeIntegration.UI;

public class DamUiModule : ShellModule
{
    public DamUiModule(string name, string routeBasePath, string resourceBasePath) : base(name, routeBasePath, resourceBasePath)
    { }

    public override ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
    {
        var options = ServiceLocator.Current.GetInstance<DAMUiOptions>();
        return new DamUiModuleViewModel(this, clientResourceService, options);
    }
}

public class DamUiModuleViewModel : ModuleViewModel
{
    public DamUiModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService, DAMUiOptions options) : base(shellModule, clientResourceService) 
    {
        // With null options the Options property stays null, and only AssetTypes is filled.
        if (options != null)
        {
            MergeAndSetOptions(options);
        }

        // This is a deferred sequence, so the projection runs again each time AssetTypes is
        // enumerated.
        AssetTypes = Enum
            .GetValues(typeof(DAMAssetType))
            .Cast<DAMAssetType>()
            .Select(x => new AssetType(Enum.GetName(typeof(DAMAssetType), x), x));
    }

    private void MergeAndSetOptions(DAMUiOptions options)
    {
        if (options.AvailableTypes != null)
        {
            foreach (var key in options.Settings.Keys)
            {
                // Writes into the options object passed in. Type.ToString gives full names, so
                // [DAMImageAsset, DAMAsset] becomes
                // "episerver.cms.welcomeintegration.core.internal.damimageasset,episerver.cms.welcomeintegration.core.internal.damasset".
                options.Settings[key]["AvailableTypes"] = string.Join<Type>(",", options.AvailableTypes).ToLowerInvariant();
            }
        }

        Options = options;
    }

    public DAMUiOptions Options { get; set; }

    public IEnumerable<AssetType> AssetTypes { get; set; }
}

public class AssetType
{
    public string Name { get; set; }
    public DAMAssetType Value { get; set; }
    public AssetType(string name, DAMAssetType type)
    {
        Name = name;
        Value = type;
    }
}
