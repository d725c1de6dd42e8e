// Stand-in for the CMS host's framework: start-up, service location, localization from embedded
// XML language files, serialization and logging. Plain, with only the members the add-on calls.
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Xml.Linq;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Framework
{
    public static class Validator
    {
        public static void ThrowIfNull(string name, object? value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);

        void Uninitialize(InitializationEngine context);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute(params Type[] dependencies) : Attribute
    {
        public Type[] Dependencies { get; } = dependencies;
    }
}

namespace EPiServer.Framework.Initialization
{
    /// <summary>
    /// Sets ServiceLocator.Current and runs every registered module, those without dependencies
    /// first.
    /// </summary>
    public class InitializationEngine(IServiceProvider services)
    {
        public ServiceLocationHelper Locate { get; } = new(new ServiceLocator(services));

        public void Initialize()
        {
            ServiceLocator.Current = Locate.Advanced;
            // Modules are ordered only by how many ModuleDependency attributes they carry, whereas
            // the CMS orders them by the dependency types those attributes name. Uninitialize is
            // never called here.
            foreach (var module in services.GetServices<IInitializableModule>().OrderBy(m => m.GetType().GetCustomAttributes<ModuleDependencyAttribute>().Count()))
            {
                module.Initialize(this);
            }
        }
    }

    public class ServiceLocationHelper(ServiceLocator advanced)
    {
        public ServiceLocator Advanced { get; } = advanced;

        public LocalizationService LocalizationService() => Advanced.GetInstance<LocalizationService>();
    }
}

namespace EPiServer.Framework.Localization
{
    public abstract class LocalizationProvider(string name)
    {
        public string Name { get; } = name;

        public abstract string? GetString(string path, CultureInfo culture);
    }

    public abstract class LocalizationService
    {
        public string GetString(string resourceKey, string fallback) => Find(resourceKey, CultureInfo.CurrentUICulture) ?? fallback;

        public string GetStringByCulture(string resourceKey, CultureInfo culture)
            => Find(resourceKey, culture) ?? $"[Missing text '{resourceKey}' for '{culture.Name}']";

        protected abstract string? Find(string resourceKey, CultureInfo culture);
    }

    public class ProviderBasedLocalizationService(IEnumerable<LocalizationProvider> providers) : LocalizationService
    {
        private readonly List<LocalizationProvider> _providers = providers.ToList();

        public IEnumerable<LocalizationProvider> ProviderList => _providers;

        public void RemoveProvider(string name) => _providers.RemoveAll(p => p.Name == name);

        protected override string? Find(string resourceKey, CultureInfo culture)
            => _providers.Select(p => p.GetString(resourceKey, culture)).FirstOrDefault(s => s != null);
    }
}

namespace EPiServer.Framework.Localization.XmlResources
{
    public class EmbeddedXmlLocalizationProviderOptions
    {
        public IEnumerable<Assembly> Assemblies { get; set; } = [];
    }

    /// <summary>
    /// Reads the embedded .xml files whose root is &lt;languages&gt;; a path such as "/a/b" names
    /// the element a/b under a &lt;language id="..."&gt;. A culture without a language of its own
    /// gets the first one.
    /// </summary>
    public class EmbeddedXmlLocalizationProvider : LocalizationProvider
    {
        private readonly List<XElement> _languages;

        public EmbeddedXmlLocalizationProvider(string name, EmbeddedXmlLocalizationProviderOptions options) : base(name)
        {
            Options = options;
            _languages = options.Assemblies
                .SelectMany(a => a.GetManifestResourceNames().Where(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    .Select(n => XDocument.Load(a.GetManifestResourceStream(n)!).Root!))
                .Where(root => root.Name == "languages")
                .SelectMany(root => root.Elements("language"))
                .ToList();
        }

        protected EmbeddedXmlLocalizationProviderOptions Options { get; }

        public override string? GetString(string path, CultureInfo culture)
        {
            var language = _languages.FirstOrDefault(l => (string?)l.Attribute("id") == culture.TwoLetterISOLanguageName) ?? _languages.FirstOrDefault();
            return path.Split('/', StringSplitOptions.RemoveEmptyEntries).Aggregate(language, (element, name) => element?.Element(name))?.Value;
        }
    }
}

namespace EPiServer.Framework.Serialization
{
    public interface IObjectSerializer
    {
        string Serialize(object value);

        T Deserialize<T>(string value);
    }

    public interface IObjectSerializerFactory
    {
        IObjectSerializer GetSerializer(string mediaType);
    }

    internal class JsonObjectSerializer : IObjectSerializer, IObjectSerializerFactory
    {
        public string Serialize(object value) => JsonSerializer.Serialize(value, value.GetType());

        public T Deserialize<T>(string value) => JsonSerializer.Deserialize<T>(value)!;

        /// <summary>
        /// The media type is ignored and this JSON serializer is always returned, whereas the CMS
        /// picks a serializer by media type.
        /// </summary>
        public IObjectSerializer GetSerializer(string mediaType) => this;
    }
}

namespace EPiServer.Framework.Web.Resources
{
    public interface IClientResourceService { }

    internal class ClientResourceService : IClientResourceService { }
}

namespace EPiServer.ServiceLocation
{
    public class ServiceLocator(IServiceProvider services)
    {
        public static ServiceLocator Current { get; set; } = null!;

        public T GetInstance<T>() where T : notnull => services.GetRequiredService<T>();
    }

    /// <summary>
    /// The host registers the class as ServiceType, or as itself when none is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }

        public ServiceConfigurationAttribute(Type serviceType) => ServiceType = serviceType;

        public Type? ServiceType { get; }

        public bool IncludeServiceAccessor { get; set; }
    }

    /// <summary>
    /// The host binds the class to this configuration section.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class OptionsAttribute : Attribute
    {
        public string? ConfigurationSection { get; set; }
    }
}

namespace EPiServer.Logging
{
    public interface ILogger
    {
        void Error(string message, Exception exception);
    }

    public static class LogManager
    {
        public static ILogger GetLogger(Type type) => new ConsoleLogger(type);

        private class ConsoleLogger(Type type) : ILogger
        {
            /// <summary>
            /// Errors go straight to standard error rather than through the host's configured
            /// logging.
            /// </summary>
            public void Error(string message, Exception exception) => Console.Error.WriteLine($"{type.FullName}: {message}{Environment.NewLine}{exception}");
        }
    }
}
