using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.UI.Models;

/// <summary>
/// Carried as serialized notification content; a null ErrorMessage means the import succeeded.
/// </summary>
public class DamContentCreationResult
{
    public string? FileName { get; set; }
    public string? ErrorMessage { get; set; }
    public ContentReference? ContentLink { get; set; }
}
