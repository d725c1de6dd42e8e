using System.Collections.Concurrent;
using EPiServer.Core;
using Microsoft.AspNetCore.Mvc;

namespace Example;

/// <summary>
/// A page type with the DAM references a site would give it.
/// </summary>
public class ExamplePage : PageData
{
    public ContentReference? Image { get; set; }
    public ContentReference? Video { get; set; }
    public Guid AssetId { get; set; }
}

public class PageNames : ConcurrentDictionary<string, ContentReference>
{
    public PageNames() : base(StringComparer.OrdinalIgnoreCase) { }
}

public class PagesController(IContentRepository contentRepository, PageNames pages) : Controller
{
    /// <summary>
    /// Creates the page of that name, or replaces its references.
    /// </summary>
    [HttpPost("/pages")]
    public IActionResult Save([FromBody] ExamplePage page)
    {
        if (pages.TryGetValue(page.Name, out var existing))
        {
            page.ContentLink = existing;
            page.ContentGuid = contentRepository.Get<ExamplePage>(existing).ContentGuid;
        }

        pages[page.Name] = contentRepository.Save(page);
        return Json(page);
    }

    [HttpGet("/{name}/")]
    public IActionResult Show(string name)
        => pages.TryGetValue(name, out var link) ? View(contentRepository.Get<ExamplePage>(link)) : NotFound();
}
