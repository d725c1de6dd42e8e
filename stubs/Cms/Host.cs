// Stand-in for the CMS host program itself: what it does with an add-on, in the plainest form. It
// registers its own services and what the add-on's attributes mark, loads the add-on's embedded
// language files, and serves the shell modules, UI descriptors, user notifications and scheduled
// jobs. Nothing here is the add-on's own work.
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Cms.Shell.Service.Internal;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Localization.XmlResources;
using EPiServer.Framework.Serialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Notification;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Profile.Internal;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection;

public record ScheduledJobDescriptor(Type JobType, ScheduledPlugInAttribute PlugIn);

public static class CmsHostExtensions
{
    /// <summary>
    /// Registers the host's services and, from the host and the given add-on assemblies, every
    /// [ServiceConfiguration], [Options], [UIDescriptorRegistration] and [ScheduledPlugIn] class
    /// and every IInitializableModule.
    /// </summary>
    public static IServiceCollection AddCmsHost(this IServiceCollection services, params Assembly[] addOns)
    {
        var assemblies = addOns.Prepend(typeof(CmsHostExtensions).Assembly).Distinct().ToList();
        services.AddMemoryCache();
        services.AddSingleton<IContentRepository, ContentRepository>();
        services.AddSingleton<IdentityMappingService>();
        services.AddSingleton<UrlResolver>();
        services.AddSingleton<IUrlResolver>(s => s.GetRequiredService<UrlResolver>());
        services.AddSingleton<IPermanentLinkMapper, PermanentLinkMapper>();
        services.AddSingleton<EditUrlResolver>();
        services.AddSingleton<ContentLoaderService>();
        services.AddSingleton<IPrincipalAccessor, PrincipalAccessor>();
        services.AddSingleton<ICurrentUiCulture, CurrentUiCulture>();
        services.AddSingleton<JsonObjectSerializer>();
        services.AddSingleton<IObjectSerializer>(s => s.GetRequiredService<JsonObjectSerializer>());
        services.AddSingleton<IObjectSerializerFactory>(s => s.GetRequiredService<JsonObjectSerializer>());
        services.AddSingleton<Notifier>();
        services.AddSingleton<INotifier>(s => s.GetRequiredService<Notifier>());
        services.AddSingleton<UIDescriptorRegistry>();
        services.AddSingleton<IClientResourceService, ClientResourceService>();
        services.AddSingleton<ConcurrentDictionary<string, ScheduledJobBase>>();
        services.AddSingleton<LocalizationService>(new ProviderBasedLocalizationService(assemblies
            .Where(a => a.GetManifestResourceNames().Any(n => n.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            .Select(a => new EmbeddedXmlLocalizationProvider(a.GetName().Name!, new EmbeddedXmlLocalizationProviderOptions { Assemblies = [a] }))));

        foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract))
        {
            if (type.GetCustomAttribute<ServiceConfigurationAttribute>() is { } service)
            {
                // Every marked class is registered transient and IncludeServiceAccessor is never
                // read, whereas the CMS honors the attribute's lifecycle and also registers a
                // service accessor when that flag is set.
                services.AddTransient(service.ServiceType ?? type, type);
            }

            if (type.GetCustomAttribute<OptionsAttribute>() is { } options)
            {
                typeof(CmsHostExtensions).GetMethod(nameof(AddOptions), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(type).Invoke(null, [services, options.ConfigurationSection ?? type.Name]);
            }

            if (type.IsDefined(typeof(UIDescriptorRegistrationAttribute)))
            {
                services.AddSingleton(typeof(UIDescriptor), type);
            }

            if (type.GetCustomAttribute<ScheduledPlugInAttribute>() is { } job)
            {
                services.TryAddTransient(type);
                services.AddSingleton(new ScheduledJobDescriptor(type, job));
            }

            if (typeof(IInitializableModule).IsAssignableFrom(type))
            {
                services.AddSingleton(typeof(IInitializableModule), type);
            }
        }

        return services;
    }

    private static void AddOptions<T>(IServiceCollection services, string section) where T : class
    {
        services.AddOptions<T>().BindConfiguration(section);
        services.AddTransient(s => s.GetRequiredService<IOptions<T>>().Value);
    }

    private static readonly JsonSerializerOptions ModuleJson = new(JsonSerializerDefaults.Web) { Converters = { new TypeNameConverter() } };

    /// <summary>
    /// GET /modules/{name}, /uidescriptors, /notifications and /jobs; POST /jobs/{id} runs a job
    /// and POST /jobs/{id}/stop asks the running one to stop.
    /// </summary>
    public static WebApplication MapCmsHost(this WebApplication app)
    {
        app.MapGet("/modules/{name}", (string name, IOptions<ProtectedModuleOptions> modules, IClientResourceService resources) =>
        {
            var module = modules.Value.Items.FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (module == null)
            {
                return Results.NotFound();
            }

            var type = Assembly.Load(module.Name).GetTypes().FirstOrDefault(t => t.IsSubclassOf(typeof(ShellModule))) ?? typeof(ShellModule);
            var path = $"/EPiServer/{module.Name}/";
            var shellModule = (ShellModule)Activator.CreateInstance(type, module.Name, path, path)!;
            return Results.Json<object>(shellModule.CreateViewModel(new ModuleTable(), resources), ModuleJson);
        });

        app.MapGet("/uidescriptors", (UIDescriptorRegistry registry) => registry.UIDescriptors);

        app.MapGet("/notifications", async (HttpContext http, Notifier notifier, IEnumerable<IUserNotificationFormatter> formatters) =>
        {
            var messages = new List<UserNotificationMessage?>();
            foreach (var message in notifier.GetUserNotifications(http.User.Identity?.Name))
            {
                var formatter = formatters.FirstOrDefault(f => f.SupportedChannelNames.Contains(message.ChannelName));
                messages.Add(formatter == null ? message : await formatter.FormatUserMessageAsync(message));
            }

            return messages;
        });

        app.MapGet("/jobs", (IEnumerable<ScheduledJobDescriptor> jobs, LocalizationService localization) => jobs.Select(j => new
        {
            Id = j.PlugIn.GUID,
            Name = localization.GetString(j.PlugIn.LanguagePath + "/displayname", j.JobType.Name)
        }));

        app.MapPost("/jobs/{id}", (string id, IEnumerable<ScheduledJobDescriptor> jobs, IServiceProvider services, ConcurrentDictionary<string, ScheduledJobBase> running) =>
        {
            var descriptor = jobs.FirstOrDefault(j => j.PlugIn.GUID.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (descriptor == null)
            {
                return Results.NotFound();
            }

            using var scope = services.CreateScope();
            var job = (ScheduledJobBase)scope.ServiceProvider.GetRequiredService(descriptor.JobType);
            var messages = new List<string>();
            job.StatusChanged += messages.Add;
            running[descriptor.PlugIn.GUID] = job;
            try
            {
                // The job runs to completion inside the request, whereas the CMS scheduler runs
                // jobs in the background and keeps their history.
                return Results.Ok(new { Result = job.Execute(), Messages = messages });
            }
            finally
            {
                running.TryRemove(descriptor.PlugIn.GUID, out _);
            }
        });

        app.MapPost("/jobs/{id}/stop", (string id, ConcurrentDictionary<string, ScheduledJobBase> running) =>
        {
            if (!running.TryGetValue(id, out var job) || !job.IsStoppable)
            {
                return Results.NotFound();
            }

            job.Stop();
            return Results.Ok();
        });

        return app;
    }

    private class TypeNameConverter : JsonConverter<Type>
    {
        public override Type Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();

        public override void Write(Utf8JsonWriter writer, Type value, JsonSerializerOptions options) => writer.WriteStringValue(value.FullName);
    }
}
