/*
 * Turns user notifications on the DAM integration channel into display messages. The notification
 * content is deserialized into a DamContentCreationResult: its file name becomes the subject and
 * its content link becomes an epi.cms.contentdata link. The body is the error message when one is
 * present, otherwise a localized success text in the recipient's UI culture. The base class
 * supplies the serializer, the basic message fields and the culture lookup.
 */
using EPiServer.Cms.Shell.Service.Internal;
using EPiServer.Cms.Shell.UI.Notifications.UserNotifications.Internal;
using EPiServer.Cms.WelcomeIntegration.UI.Models;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Notification;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Profile.Internal;
using EPiServer.Web.Routing;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EPiServer.Cms.WelcomeIntegration.UI;

[ServiceConfiguration(typeof(IUserNotificationFormatter))]
public class DamContentCreationResultNotificationFormatter : UserNotificationFormatterBase, IUserNotificationFormatter
{
    public DamContentCreationResultNotificationFormatter(
        IObjectSerializerFactory objectSerializerFactory,
        ContentLoaderService contentLoaderService,
        UIDescriptorRegistry registry,
        LocalizationService localizationService,
        ICurrentUiCulture currentUiCulture,
        IPrincipalAccessor principalAccessor,
        EditUrlResolver editUrlResolver)
        : base(objectSerializerFactory, contentLoaderService, registry, localizationService, currentUiCulture, principalAccessor, editUrlResolver) { }

    /// <summary>
    /// Restricts this formatter to the channel named by Helper.ChannelName.
    /// </summary>
    public IEnumerable<string> SupportedChannelNames => new string[] { Helper.ChannelName };

    public async Task<UserNotificationMessage?> FormatUserMessageAsync(UserNotificationMessage notification)
    {
        // The method does no asynchronous work; awaiting a completed task keeps the async
        // signature the interface expects.
        await Task.CompletedTask;
        // The culture is looked up for the recipient rather than the current request, so the
        // success text appears in the reader's language.
        var language = CurrentUiCulture.Get(notification.Recipient.UserName);

        var damContentCreationResult = _objectSerializer.Deserialize<DamContentCreationResult>(notification.Content);
        var message = CreateBasicFormattedUserNotificationMessage(notification);

        // The icon key is the lowercased full type name of MediaData, which gives
        // "episerver.core.mediadata".
        message.IconKey = typeof(MediaData).FullName!.ToLowerInvariant();

        message.Subject = damContentCreationResult.FileName;
        message.Link = new Uri("epi.cms.contentdata:///" + damContentCreationResult.ContentLink);

        // A non-null ErrorMessage replaces the success text, so failures show in the same place;
        // an empty string still counts as present and yields an empty body.
        var successMessage = damContentCreationResult.ErrorMessage ?? LocalizationService.GetStringByCulture("/episerver/welcomedamintegration/notifications/user/successfully", language);
        message.Content = $"<div class='dojoxEllipsis dijitInline'>{successMessage}</div>";

        return message;
    }
}
