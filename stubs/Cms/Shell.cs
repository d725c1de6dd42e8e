// Stand-in for the CMS host's editor shell: modules, UI descriptors, REST stores, user profile and
// user notifications. Plain, with only the members the add-on calls.
using System.Globalization;
using EPiServer.Cms.Shell.Service.Internal;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Framework.Web.Resources;
using EPiServer.Notification;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.Profile.Internal;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Mvc;

namespace EPiServer.Shell
{
    [AttributeUsage(AttributeTargets.Class)]
    public class UIDescriptorRegistrationAttribute : Attribute { }

    public static class UIViewNames
    {
        public const string FormEdit = "formedit";
        public const string OnPageEdit = "onpageedit";
    }

    public abstract class UIDescriptor(Type forType)
    {
        public string TypeIdentifier { get; } = forType.FullName!.ToLowerInvariant();

        public string? BaseTypeIdentifier { get; set; }

        public string? DefaultView { get; set; }

        public IEnumerable<string> DisabledViews { get; set; } = [];
    }

    public class UIDescriptor<T>() : UIDescriptor(typeof(T));

    public class UIDescriptorRegistry(IEnumerable<UIDescriptor> descriptors)
    {
        public IEnumerable<UIDescriptor> UIDescriptors { get; } = descriptors.ToList();
    }
}

namespace EPiServer.Shell.Modules
{
    public class ShellModule(string name, string routeBasePath, string resourceBasePath)
    {
        public string Name { get; } = name;

        public string RouteBasePath { get; } = routeBasePath;

        public string ResourceBasePath { get; } = resourceBasePath;

        public virtual ModuleViewModel CreateViewModel(ModuleTable moduleTable, IClientResourceService clientResourceService)
            => new(this, clientResourceService);
    }

    public class ModuleViewModel(ShellModule shellModule, IClientResourceService clientResourceService)
    {
        public string ModuleName { get; } = shellModule.Name;
    }

    public class ModuleTable { }

    public class ModuleDetails
    {
        public string Name { get; set; } = "";
    }

    public class ProtectedModuleOptions
    {
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }
}

namespace EPiServer.Shell.Services.Rest
{
    /// <summary>
    /// Routes the store at /stores/{storeName}.
    /// </summary>
    public class RestStoreAttribute(string storeName) : RouteAttribute("stores/" + storeName);

    /// <summary>
    /// Marks the store as needing an anti-forgery token; the stand-in checks none.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ValidateAntiForgeryReleaseTokenAttribute : Attribute { }

    public abstract class RestControllerBase : ControllerBase
    {
        protected IActionResult Rest(object data) => new JsonResult(data);
    }
}

namespace EPiServer.Shell.Profile.Internal
{
    public interface ICurrentUiCulture
    {
        CultureInfo Get(string? userName);
    }

    /// <summary>
    /// Every user works in English.
    /// </summary>
    internal class CurrentUiCulture : ICurrentUiCulture
    {
        public CultureInfo Get(string? userName) => CultureInfo.GetCultureInfo("en");
    }
}

namespace EPiServer.Security
{
    public interface IPrincipalAccessor { }

    internal class PrincipalAccessor : IPrincipalAccessor { }
}

namespace EPiServer.Cms.Shell.Service.Internal
{
    public class ContentLoaderService { }
}

namespace EPiServer.Notification
{
    public class NotificationUser(string? userName)
    {
        public string? UserName { get; } = userName;
    }

    public class NotificationMessage
    {
        public string? ChannelName { get; set; }
        public NotificationUser? Sender { get; set; }
        public IEnumerable<NotificationUser> Recipients { get; set; } = [];
        public string? Content { get; set; }
    }

    public class UserNotificationMessage
    {
        public string? ChannelName { get; set; }
        public NotificationUser Recipient { get; set; } = null!;
        public NotificationUser? Sender { get; set; }
        public string? Subject { get; set; }
        public string? Content { get; set; }
        public Uri? Link { get; set; }
        public string? IconKey { get; set; }
        public DateTime Posted { get; set; }
    }

    public interface INotifier
    {
        Task PostNotificationAsync(NotificationMessage notification);
    }

    public interface IUserNotificationFormatter
    {
        IEnumerable<string> SupportedChannelNames { get; }

        Task<UserNotificationMessage?> FormatUserMessageAsync(UserNotificationMessage notification);
    }

    /// <summary>
    /// Keeps every posted notification, one a recipient, in memory.
    /// </summary>
    public class Notifier : INotifier
    {
        private readonly List<UserNotificationMessage> _messages = [];

        public Task PostNotificationAsync(NotificationMessage notification)
        {
            lock (_messages)
            {
                _messages.AddRange(notification.Recipients.Select(recipient => new UserNotificationMessage
                {
                    ChannelName = notification.ChannelName,
                    Recipient = recipient,
                    Sender = notification.Sender,
                    Content = notification.Content,
                    Posted = DateTime.UtcNow
                }));
            }

            return Task.CompletedTask;
        }

        public IList<UserNotificationMessage> GetUserNotifications(string? userName)
        {
            lock (_messages)
            {
                return _messages.Where(m => m.Recipient.UserName == userName).ToList();
            }
        }
    }
}

namespace EPiServer.Cms.Shell.UI.Notifications.UserNotifications.Internal
{
    public abstract class UserNotificationFormatterBase(
        IObjectSerializerFactory objectSerializerFactory,
        ContentLoaderService contentLoaderService,
        UIDescriptorRegistry registry,
        LocalizationService localizationService,
        ICurrentUiCulture currentUiCulture,
        IPrincipalAccessor principalAccessor,
        EditUrlResolver editUrlResolver)
    {
        protected readonly IObjectSerializer _objectSerializer = objectSerializerFactory.GetSerializer("application/json");

        protected LocalizationService LocalizationService { get; } = localizationService;

        protected ICurrentUiCulture CurrentUiCulture { get; } = currentUiCulture;

        protected UserNotificationMessage CreateBasicFormattedUserNotificationMessage(UserNotificationMessage notification) => new()
        {
            ChannelName = notification.ChannelName,
            Recipient = notification.Recipient,
            Sender = notification.Sender,
            Posted = notification.Posted
        };
    }
}
