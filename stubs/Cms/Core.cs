// Stand-in for the CMS host's content model, content repository and identity mapping: plain, with
// only the members the add-on calls, all kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EPiServer.Core;

/// <summary>
/// Printed and read as "ID" or "ID__ProviderName".
/// </summary>
[JsonConverter(typeof(ContentReferenceConverter))]
public record ContentReference(int ID, string? ProviderName = null)
{
    public static ContentReference Parse(string text)
    {
        var parts = text.Split("__");
        return new ContentReference(int.Parse(parts[0], CultureInfo.InvariantCulture), parts.Length > 1 ? parts[1] : null);
    }

    public override string ToString() => ProviderName == null ? ID.ToString(CultureInfo.InvariantCulture) : $"{ID}__{ProviderName}";
}

internal class ContentReferenceConverter : JsonConverter<ContentReference>
{
    public override ContentReference Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => ContentReference.Parse(reader.GetString()!);

    public override void Write(Utf8JsonWriter writer, ContentReference value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString());
}

public interface IContent
{
    string Name { get; set; }
    ContentReference ContentLink { get; set; }
    Guid ContentGuid { get; set; }
    bool IsDeleted { get; set; }
}

public interface IContentMedia : IContent { }

public abstract class ContentData : IContent
{
    public string Name { get; set; } = "";
    public ContentReference ContentLink { get; set; } = null!;
    public Guid ContentGuid { get; set; }
    public bool IsDeleted { get; set; }
}

public class PageData : ContentData { }

public class MediaData : ContentData, IContentMedia { }

public class ReferenceInformation
{
    public ContentReference OwnerID { get; set; } = null!;
    public CultureInfo OwnerLanguage { get; set; } = CultureInfo.InvariantCulture;
    public string? OwnerName { get; set; }
}

public interface IContentRepository
{
    T Get<T>(ContentReference contentLink) where T : IContent;
    T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContent;
    ContentReference Save(IContent content);
    /// <summary>
    /// The in-memory repository ignores includeDescendents, which in the CMS also takes in
    /// references to the content's descendants.
    /// </summary>
    IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents);
}

/// <summary>
/// One language only; content without a ContentLink or ContentGuid gets new ones when saved.
/// </summary>
internal class ContentRepository : IContentRepository
{
    private readonly ConcurrentDictionary<ContentReference, IContent> _contents = new();
    private int _lastId;

    /// <summary>
    /// An unknown link throws KeyNotFoundException here, where the CMS throws
    /// ContentNotFoundException.
    /// </summary>
    public T Get<T>(ContentReference contentLink) where T : IContent => (T)_contents[contentLink];

    /// <summary>
    /// The language is ignored and every culture gets the one stored item, unlike the CMS, which
    /// returns that language's version.
    /// </summary>
    public T Get<T>(ContentReference contentLink, CultureInfo language) where T : IContent => Get<T>(contentLink);

    public ContentReference Save(IContent content)
    {
        content.ContentLink ??= new ContentReference(Interlocked.Increment(ref _lastId));
        if (content.ContentGuid == Guid.Empty)
        {
            content.ContentGuid = Guid.NewGuid();
        }

        _contents[content.ContentLink] = content;
        return content.ContentLink;
    }

    /// <summary>
    /// Content is counted as referring to the link when one of its ContentReference properties
    /// holds it.
    /// </summary>
    public IEnumerable<ReferenceInformation> GetReferencesToContent(ContentReference contentLink, bool includeDescendents)
        => _contents.Values
            .Where(c => c.GetType().GetProperties().Any(p => p.PropertyType == typeof(ContentReference)
                && p.Name != nameof(IContent.ContentLink) && contentLink.Equals(p.GetValue(c))))
            .Select(c => new ReferenceInformation { OwnerID = c.ContentLink, OwnerName = c.Name })
            .ToList();
}

public record MappedIdentity(string ProviderName, Uri ExternalIdentifier, ContentReference ContentLink, Guid ContentGuid, string? Metadata, DateTime Saved);

/// <summary>
/// Maps external URIs to content identities, per provider.
/// </summary>
public class IdentityMappingService
{
    private readonly ConcurrentDictionary<Guid, MappedIdentity> _mappings = new();
    private readonly object _lock = new();
    private int _lastId;

    public MappedIdentity? Get(string providerName, Uri externalIdentifier, bool createMissingMapping)
    {
        lock (_lock)
        {
            var mapping = _mappings.Values.FirstOrDefault(m => m.ProviderName == providerName && m.ExternalIdentifier == externalIdentifier);
            if (mapping == null && createMissingMapping)
            {
                mapping = new MappedIdentity(providerName, externalIdentifier, new ContentReference(++_lastId, providerName), Guid.NewGuid(), null, DateTime.UtcNow);
                _mappings[mapping.ContentGuid] = mapping;
            }

            return mapping;
        }
    }

    public MappedIdentity? Get(ContentReference contentLink) => _mappings.Values.FirstOrDefault(m => m.ContentLink == contentLink);

    public IEnumerable<MappedIdentity> List(string providerName, DateTime laterThan)
        => _mappings.Values.Where(m => m.ProviderName == providerName && m.Saved > laterThan).ToList();

    public MappedIdentity SaveMetadata(Guid contentGuid, string metadata)
        => _mappings[contentGuid] = _mappings[contentGuid] with { Metadata = metadata, Saved = DateTime.UtcNow };
}
