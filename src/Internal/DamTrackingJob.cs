/*
 * Scheduled job, run weekly by default, that syncs DAM asset tracking. Execute hands
 * ExecuteTrackingFor three pieces: a finder for sync candidates, a worker that calls the tracking
 * service's Sync, and a check that counts an item as done when the result has removed or tracked
 * entries. ExecuteTrackingFor processes the candidates one at a time, reports progress through
 * OnStatusChanged, and returns a localized summary of succeeded versus found items. Stop sets a
 * cancellation flag that the loop checks before each item, so the current item finishes first.
 */
using EPiServer.Cms.WelcomeIntegration.UI.Internal.Service;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Logging;
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace EPiServer.Cms.WelcomeIntegration.UI.Internal;

[ScheduledPlugIn(
    GUID = "4b52d829-5c5e-4fea-9af0-c6a09805fefe",
    LanguagePath = "/episerver/welcomedamintegration/scheduledjob/damtracking",
    Restartable = true,
    DefaultEnabled = true,
    IntervalType = ScheduledIntervalType.Days,
    IntervalLength = 7)]
[ServiceConfiguration(IncludeServiceAccessor = true)]
internal class DamTrackingJob : ScheduledJobBase, IDisposable
{
    private readonly ILogger _logger;
    private readonly IDAMAssetTrackingService _damAssetTrackingService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// Shared between Stop and the processing loop. It is created once per job instance and never
    /// reset, so after Stop this instance skips every later item.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cancellationTokenSource;

    public DamTrackingJob(IDAMAssetTrackingService damAssetTrackingService, LocalizationService localizationService, ILogger<DamTrackingJob> logger)
    {
        _damAssetTrackingService = damAssetTrackingService;
        _localizationService = localizationService;
        _logger = logger;
        _cancellationTokenSource = new System.Threading.CancellationTokenSource();
        // Lets the scheduler call Stop on a running job.
        IsStoppable = true;
    }

    public override string Execute()
    {
        var sb = new StringBuilder();
        // Because laterThan is not passed, GetSyncCandidates receives null.
        sb.AppendLine(ExecuteTrackingFor(_localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/task/synctask", "Sync Task"),
            _damAssetTrackingService.GetSyncCandidates,
            async identity => await _damAssetTrackingService.Sync(identity),
            (identity, result) =>
                result.RemovedList != null && result.RemovedList.Any() ||
                result.TrackedList != null && result.TrackedList.Any()
        ));

        return sb.ToString();
    }

    /// <summary>
    /// The loop is generic over the worker's result so it does not depend on the result type. The
    /// manager decides from the item and its result whether the item succeeded.
    /// </summary>
    private string ExecuteTrackingFor<TResult>(string jobDescription,
        Func<DateTime?, System.Collections.Generic.IList<Core.DAMAssetIdentity>> jobsFinder,
        Func<Core.DAMAssetIdentity, Task<TResult>> worker,
        Func<Core.DAMAssetIdentity, TResult, bool> manager,
        DateTime? laterThan = null)
    {
        try
        {
            OnStatusChanged(string.Format(CultureInfo.InvariantCulture,
                _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/startmessage", "Starting {0} ..."),
                jobDescription
                ));
            // The count of this list feeds both the listing message and the summary's denominator.
            var jobsToBeTracked = jobsFinder(laterThan);
            var successfulJobs = new System.Collections.Generic.List<Core.DAMAssetIdentity>();

            OnStatusChanged(string.Format(CultureInfo.InvariantCulture,
                _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/listingmessage", "Items count {0}"), jobsToBeTracked.Count
                ));

            foreach (var job in jobsToBeTracked)
            {
                // Cancellation is checked only between items; a running Sync gets no token and is
                // not interrupted.
                if (_cancellationTokenSource.IsCancellationRequested)
                {
                    break;
                }
                OnStatusChanged(string.Format(CultureInfo.InvariantCulture,
                    _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/processingmessage", "Processing item {0}..."), job.DAMAssetUri
                    ));
                // Blocks on each async worker, so items run strictly one after another on this
                // thread.
                var result = worker(job).ConfigureAwait(false).GetAwaiter().GetResult();

                // A failed item is reported and skipped; it is not retried within this run.
                if (!manager(job, result))
                {
                    OnStatusChanged(string.Format(CultureInfo.InvariantCulture,
                        _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/failedmessage", "could not process item {0} for now."), job.DAMAssetUri
                        ));
                    continue;
                }

                successfulJobs.Add(job);

                OnStatusChanged(string.Format(CultureInfo.InvariantCulture,
                    _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/succeededmessage", "processed item {0}."), job.DAMAssetUri
                    ));
            }

            // With the default text, 3 successes out of 5 candidates gives "Finished Sync Task for
            // 3/5 items."; after a Stop, the successes cover only the items reached.
            return string.Format(CultureInfo.InvariantCulture,
                _localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/finishedmessage", "Finished {0} for {1}/{2} items."),
                jobDescription, successfulJobs.Count, jobsToBeTracked.Count);
        }
        catch (Exception ex)
        {
            // Any exception, whether from the finder or from an item, ends the rest of the run,
            // and its message becomes the job result.
            OnStatusChanged(ex.Message);
            _logger.LogError(ex, $"Something went wrong while execute {jobDescription} dam assets");
            return ex.Message;
        }
    }

    public override void Stop()
    {
        // The guard keeps a repeated Stop from posting the cancellation message twice.
        if (!_cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource.Cancel();
            OnStatusChanged(_localizationService.GetString("/episerver/welcomedamintegration/scheduledjob/damtracking/cancellationmessage", "The Dam Tracking Job has been cancelled."));
        }
    }

    public void Dispose()
    {
        _cancellationTokenSource.Dispose();
    }
}
