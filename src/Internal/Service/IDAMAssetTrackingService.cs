using System.Collections.Generic;
using System.Text.Json;
using EPiServer.Cms.WelcomeIntegration.Core;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;

public interface IDAMAssetTrackingService
{
    /// <summary>
    /// Returns the metadata entries removed and added for the identity as two separate lists.
    /// </summary>
    Task<(IList<TrackingData> RemovedList, IList<TrackingData> TrackedList)> Sync(DAMAssetIdentity identity);

    /// <summary>
    /// A null laterThan sets no lower time bound.
    /// </summary>
    IList<DAMAssetIdentity> GetSyncCandidates(DateTime? laterThan);
}
