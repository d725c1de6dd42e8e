/*
 * Holds the module name that protected-module registration matches without regard to case.
 */
namespace EPiServer.Cms.WelcomeIntegration.UI;

static class DAMUiConst
{
    public const string ModuleName = "EPiServer.Cms.WelcomeIntegration.UI";
}
