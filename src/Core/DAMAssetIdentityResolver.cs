/*
 * Resolves DAM asset URLs and content links to DAMAssetIdentity values through the CMS identity
 * mapping, keeping to mappings of the "dam" provider. A URL lookup whose mapping has no metadata
 * yet counts as a new asset: the given metadata JSON is stored on the mapping, and a content item
 * of the asset type it names is saved under the mapping's own link and GUID. Each non-null result
 * passes through Map, which parses the stored JSON into DAMMetadata. AddDAMCore registers one
 * shared resolver for the interface.
 */
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Cms.WelcomeIntegration.Core.Internal;
using EPiServer.Core;

namespace EPiServer.Cms.WelcomeIntegration.Core.Internal
{
    /// <summary>
    /// Keeps DAM assets in the CMS's identity mapping under the provider "dam", each with a content
    /// item of the matching asset type.
    /// </summary>
    internal class DAMAssetIdentityResolver : IDAMAssetIdentityResolver
    {
        internal const string ProviderKey = "dam";
        private readonly IdentityMappingService _identityMappingService;
        private readonly IContentRepository _contentRepository;

        public DAMAssetIdentityResolver(IdentityMappingService identityMappingService, IContentRepository contentRepository)
        {
            _identityMappingService = identityMappingService;
            _contentRepository = contentRepository;
        }

        public DAMAssetIdentity? Get(ContentReference contentLink)
        {
            var mappedIdentity = _identityMappingService.Get(contentLink);
            // An unmapped link and a link mapped by another provider both give null.
            return mappedIdentity?.ProviderName == ProviderKey ? Map(mappedIdentity) : null;
        }

        public DAMAssetIdentity? Get(Uri externalUrl, string metadataJson, bool createMissing)
        {
            // With createMissing false, an unknown URL yields null and nothing is written.
            var mappedIdentity = _identityMappingService.Get(ProviderKey, externalUrl, createMissing);
            if (mappedIdentity == null)
            {
                return null;
            }

            // Only a new mapping takes the metadata, so the trackings of a known asset are kept.
            if (mappedIdentity.Metadata == null)
            {
                var identity = Map(_identityMappingService.SaveMetadata(mappedIdentity.ContentGuid, metadataJson));
                // For example, {"Title":"Logo","Type":"Image"} makes a DAMImageAsset named Logo.
                // File, Asset and JSON without a Type (which reads as Asset) all get a plain
                // DAMAsset.
                DAMAsset asset = identity.Metadata?.Type switch
                {
                    DAMAssetType.Image => new DAMImageAsset(),
                    DAMAssetType.Video => new DAMVideoAsset(),
                    _ => new DAMAsset()
                };
                asset.Name = identity.Metadata?.Title ?? "";
                // Reusing the mapping's link and GUID ties the saved item to the mapping, so
                // Get(ContentReference) finds it later.
                asset.ContentLink = identity.ContentLink;
                asset.ContentGuid = identity.ContentGuid;
                asset.DAMUrl = identity.DAMAssetUri;
                _contentRepository.Save(asset);
                return identity;
            }

            return Map(mappedIdentity);
        }

        /// <summary>
        /// The metadata JSON is parsed anew on each call, so invalid stored JSON throws
        /// JsonException every time.
        /// </summary>
        public DAMAssetIdentity Map(MappedIdentity mappedIdentity) => new()
        {
            ContentLink = mappedIdentity.ContentLink,
            ContentGuid = mappedIdentity.ContentGuid,
            DAMAssetUri = mappedIdentity.ExternalIdentifier,
            Metadata = mappedIdentity.Metadata == null ? null : JsonSerializer.Deserialize<DAMMetadata>(mappedIdentity.Metadata)
        };
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class DAMCoreServiceCollectionExtensions
    {
        public static IServiceCollection AddDAMCore(this IServiceCollection services)
        {
            services.AddSingleton<IDAMAssetIdentityResolver, DAMAssetIdentityResolver>();
            return services;
        }
    }
}
