/*
 * Makes the edit UI treat DAM video assets as media content: they open in form editing, and
 * on-page editing is turned off.
 */
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;
using EPiServer.Shell;

namespace EPiServer.Cms.WelcomeIntegration.UI.UIDescriptors;

[UIDescriptorRegistration]
public class DAMVideoAssetUIDescriptor : UIDescriptor<DAMVideoAsset>
{
    public DAMVideoAssetUIDescriptor()
    {
        BaseTypeIdentifier = typeof(IContentMedia).FullName?.ToLowerInvariant();
        DefaultView = UIViewNames.FormEdit;
        DisabledViews = new[] { UIViewNames.OnPageEdit };
    }
}
