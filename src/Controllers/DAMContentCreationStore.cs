/*
 * Exposes a REST store that maps an external DAM asset URL to a CMS content identity. Post
 * validates the request body and builds title and type metadata. It then asks the identity
 * resolver for a mapping and returns the content GUID, content link, permanent link URL and
 * resolved URL. Any exception during mapping is posted to the calling user as a notification and
 * answered with 400 Bad Request.
 */
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.UI.Internal;
using EPiServer.Cms.WelcomeIntegration.UI.Models;
using EPiServer.Framework;
using EPiServer.Framework.Serialization;
using EPiServer.Notification;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Text.Json;
using System.Threading.Tasks;

namespace EPiServer.Cms.WelcomeIntegration.UI.Controllers
{
    [RestStore("episervercmsdamcontentcreation")]
    [ValidateAntiForgeryReleaseToken]
    public class DAMContentCreationStore : RestControllerBase
    {
        private readonly IUrlResolver _urlResolver;
        private readonly IDAMAssetIdentityResolver _damAssetIdentityResolver;
        private readonly INotifier _notifier;
        private readonly IObjectSerializer _objectSerializer;
        private readonly IPermanentLinkMapper _permanentLinkMapper;


        public DAMContentCreationStore(IDAMAssetIdentityResolver damAssetIdentityResolver, IUrlResolver urlResolver, INotifier notifier, IObjectSerializer objectSerializer, IPermanentLinkMapper permanentLinkMapper)
        {
            _damAssetIdentityResolver = damAssetIdentityResolver;
            _urlResolver = urlResolver;
            _notifier = notifier;
            _objectSerializer = objectSerializer;
            _permanentLinkMapper = permanentLinkMapper;
        }

        [HttpPost]
        public async Task<IActionResult> Post([FromBody] MapIdentityRequest mapIdentityRequest)
        {
            Validator.ThrowIfNull("content", mapIdentityRequest);

            // A missing or empty URL is recorded under the ExternalUrl key of the model state, so
            // the 400 response carries the validation errors.
            if (string.IsNullOrEmpty(mapIdentityRequest.ExternalUrl))
            {
                ModelState.AddModelError("ExternalUrl", "'externalUrl' must be specified");
                return BadRequest(ModelState);
            }

            // Only absolute URIs are accepted; a relative path is rejected as invalid, also a rooted
            // one that Unix would take for an absolute file URI.
            if (!Uri.TryCreate(mapIdentityRequest.ExternalUrl, UriKind.Absolute, out var externalUrl) || mapIdentityRequest.ExternalUrl.StartsWith('/'))
            {
                ModelState.AddModelError("ExternalUrl", "'externalUrl' must be valid URI");
                return BadRequest(ModelState);
            }

            try
            {
                // The title and asset type from the request become the metadata stored with the
                // DAM identity.
                var metadata = new DAMMetadata(mapIdentityRequest.Title
                    , mapIdentityRequest.AssetType
                );

                // The metadata is passed as a JSON string. A null result is turned into an
                // exception, so it takes the same notification path as any other mapping failure.
                var identity = _damAssetIdentityResolver.Get(externalUrl, JsonSerializer.Serialize(metadata), true)
                    ?? throw new ArgumentException($"{mapIdentityRequest.ExternalUrl} could not mapped to Optimizely's identity");

                // Rest serializes this anonymous object. PermanentLinkUrl is null when the mapper
                // finds no permanent link for the content.
                var mappingResult = new
                {
                    ContentGuid = identity.ContentGuid,
                    ContentLink = identity.ContentLink,
                    PermanentLinkUrl = _permanentLinkMapper.Find(identity.ContentLink)?.PermanentLinkUrl,
                    ContentPath = _urlResolver.GetUrl(identity.ContentLink)
                };

                return Rest(mappingResult);

            }
            catch (Exception ex)
            {
                // The current user is both sender and recipient, so the failure appears in that
                // user's own notifications on the channel.
                var recipient = new NotificationUser(User.Identity.Name);
                await _notifier.PostNotificationAsync(new NotificationMessage
                {
                    ChannelName = Helper.ChannelName,
                    Sender = recipient,
                    Recipients = new[] { recipient },
                    Content = _objectSerializer.Serialize(new DamContentCreationResult
                    {
                        FileName = Helper.GetFileName(mapIdentityRequest.ExternalUrl),
                        ErrorMessage = ex.Message
                    })
                }).ConfigureAwait(false);

                // After the notification is posted, the caller receives the exception message as
                // the body of the 400 response.
                return BadRequest(ex.Message);
            }
        }

    }
}
