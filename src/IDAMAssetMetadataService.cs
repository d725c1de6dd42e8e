/*
 * Asynchronously fetches a DAM asset's metadata, by asset GUID, as a string-keyed dictionary.
 */
using EPiServer.Framework.Serialization;
using System.Collections.Generic;
using System.Text.Json;

namespace EPiServer.Cms.WelcomeIntegration.UI;

public interface IDAMAssetMetadataService
{
    Task<Dictionary<string, object>> GetAssetMetadata(Guid id);
}
