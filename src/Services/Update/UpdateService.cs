using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;
using welretec.Services.Auth;
using welretec.Services.Telemetry;
using welretec.Services.Tls;

namespace welretec.Services.Update;

/// <summary>
/// Runs one update cycle at a time and reports each step through events; a cycle returns an
/// UpdateCycleOutcome rather than throwing.
/// </summary>
public class UpdateService : IDisposable
{
    private static string CurrentVersion => AppInfo.Version;

    private Timer? _periodicTimer;
    private int _running; // 0 = idle, 1 = cycle in flight. Interlocked guard
                          // against the timer's fire-and-forget callback overlapping a
                          // manual / startup / expiry-deadline check.
    // The 24h window: true once a version is downloaded this session (restart banner up).
    private bool _downloadedThisSession;
    // A version already processed (downloaded or apply-deferred) this session, so the
    // periodic check doesn't re-download / re-show the banner / re-write the flag for
    // the same version. Reset only by a fresh process start (new instance).
    private string? _handledVersionThisSession;

    public event Action<string>? OnUpdateAvailable;
    public event Action<int>? OnDownloadProgress;
    public event Action? OnUpdateReady;
    public event Action<string>? OnError;
    public event Action<UpdateLevel>? OnLevelChanged;

    // initial marks the startup pass; like the periodic and manual passes it only stages the download.
    public virtual async Task<UpdateCycleOutcome> CheckAndApplyAsync(bool initial = false, bool allowRestart = false)
    {
        // Busy returns before the try, so its finally never runs: _running stays owned by the
        // cycle in flight and the report gate's streak is left alone.
        if (Interlocked.CompareExchange(ref _running, 1, 0) != 0)
        {
            return UpdateCycleOutcome.Busy;
        }
        var cycleFailed = false;
        try
        {
            var channelUrl = AppConfig.UpdateChannelUrl;
            AppLogger.Info("Update", $"Checking {channelUrl}");

            var source = new SimpleWebSource(channelUrl, new Win7VelopackDownloader(), 30);
            // Win7-compatible downloader with a 30s timeout instead of the default 90.
            // Pass explicit null for UpdateOptions/IVelopackLocator: explicit nulls select
            // the overload unambiguously; downstream code uses `?? Locator.Current`.
            var mgr = new UpdateManager(source, (UpdateOptions?)null, (IVelopackLocator?)null);
            if (!mgr.IsInstalled)
            {
                AppLogger.Info("Update", "Not installed via Velopack, skipping check");
                return UpdateCycleOutcome.NotInstalled;
            }

            var info = await mgr.CheckForUpdatesAsync();
            if (info == null)
            {
                AppLogger.Info("Update", "No updates available");
                return UpdateCycleOutcome.NoUpdate;
            }

            // This string is both the session dedup key and the telemetry "version" value, so both
            // use the same formatting.
            var version = info.TargetFullRelease.Version.ToString();
            // Guard the no-restart path only (periodic/manual/startup): if this version was
            // already downloaded+handled this session its restart banner is still up, so a
            // second check (the periodic ticker) must NOT re-download or re-show it. Also
            // closes the gap where a failed ApplyUpdatesAndRestart left _downloadedThisSession
            // false and re-downloaded the same version every tick. The allowRestart
            // (restart) pass always proceeds to apply.
            if (!allowRestart && version == _handledVersionThisSession)
            {
                AppLogger.Info("Update", $"{version} already handled this session — skip re-download/banner");
                return UpdateCycleOutcome.AlreadyHandled;
            }
            AppLogger.Info("Update", $"New version available: {version}");
            OnUpdateAvailable?.Invoke(version);

            await mgr.DownloadUpdatesAsync(info, p => OnDownloadProgress?.Invoke(p));
            AppLogger.Info("Update", $"Downloaded {version}, ready to apply on next restart");

            // UPDATE_OK is reported only after the asset has actually been downloaded,
            // never for a same-version NoUpdate. Blocking so the entry is on disk
            // before the app may exit/restart into the update.
            if (_reportGate.ShouldReportOk(version))
            {
                PosTelemetry.ReportBlocking("UPDATE_OK",
                    new Dictionary<string, object?> { ["version"] = version });
            }

            OnUpdateReady?.Invoke();

            // Only the restart pass applies here. The periodic, manual and startup passes
            // leave the download staged for the next launch.
            if (allowRestart)
            {
                AppLogger.Info("Update", $"Applying {version} and restarting");
                mgr.ApplyUpdatesAndRestart(info);
                // If the process survives past ApplyUpdatesAndRestart, the restart never
                // happened. NEVER claim "restarting" — the update applies on the NEXT launch.
                AppLogger.Warn("Update", $"ApplyUpdatesAndRestart returned without restarting ({version}) — will apply on next launch");
                // The version counts as handled, so a later no-restart check of the same version
                // does not download it again.
                _handledVersionThisSession = version;
                return UpdateCycleOutcome.Deferred;
            }

            // Record handled-this-session BEFORE computing the level, so the banner/flag
            // reflect "downloaded" even if level evaluation throws. Only an actual download
            // reaches here (the no-restart dedup above already returned for same version).
            _handledVersionThisSession = version;
            _downloadedThisSession = true;
            await EvaluateLevelAsync();
            return UpdateCycleOutcome.Downloaded;
        }
        catch (Exception ex)
        {
            // Marks the cycle failed so the finally block skips CycleSucceeded and the failure
            // streak survives.
            cycleFailed = true;
            AppLogger.Error("Update", "Update check failed", ex);
            if (_reportGate.ShouldReportFail())
            {
                // Non-blocking, unlike UPDATE_OK. The message is capped at 200 chars (a 350-char
                // message sends its first 200), and a null message passes through as null.
                PosTelemetry.Report(
                    "UPDATE_FAIL",
                    new Dictionary<string, object?> { ["message"] = ex.Message?.Length > 200 ? ex.Message[..200] : ex.Message });
            }
            OnError?.Invoke(ex.Message);
            return UpdateCycleOutcome.Failed;
        }
        finally
        {
            // Reset the streak only on a cycle that ran to a verdict — a Busy skip (which
            // returns before this) or a transport failure must NOT reset it. Reset on
            // NoUpdate too: a normal cycle with nothing to apply is healthy.
            if (!cycleFailed)
            {
                _reportGate.CycleSucceeded();
            }
            // The guard is cleared last, after the gate bookkeeping, so no new cycle can start
            // mid-bookkeeping.
            Interlocked.Exchange(ref _running, 0);
        }
    }

    /// <summary>Fetches the minimum supported version from update-meta.json; best-effort (null when unavailable).</summary>
    private async Task<string?> FetchMinSupportedVersionAsync()
    {
        try
        {
            var res = await RawHttpsClient.GetAsync(AppConfig.UpdateChannelUrl + "/update-meta.json");
            // A non-2xx response means no floor, the same as a missing or unparsable file.
            if (!res.IsSuccess) return null;
            return UpdateMeta.TryParse(res.Body)?.MinSupportedVersion;
        }
        catch (Exception ex)
        {
            AppLogger.Info("Update", "update-meta.json fetch skipped: " + ex.Message);
            return null;
        }
    }

    /// <summary>Re-evaluate the staleness level (floor from update-meta.json + installed version).</summary>
    public async Task EvaluateLevelAsync()
    {
        var min = await FetchMinSupportedVersionAsync();
        // When not installed (dev), the current version is null and UpdatePolicy gets no installed
        // version to compare.
        var current = AppInfo.IsInstalled ? CurrentVersion : null;
        var level = UpdatePolicy.Evaluate(
            currentVersion: current,
            minSupportedVersion: min,
            downloadedThisSession: _downloadedThisSession);
        AppLogger.Info("Update", $"Level evaluated: {level} (current={current ?? "n/a (dev)"}, min={min ?? "none"}, downloaded={_downloadedThisSession})");
        OnLevelChanged?.Invoke(level);
    }

    /// <summary>Periodic auto-check for running app. Silent download, no restart.</summary>
    public void StartPeriodicChecks(TimeSpan interval)
    {
        // Disposing the previous timer keeps repeated calls from stacking tickers.
        _periodicTimer?.Dispose();
        // The first tick comes after one full interval, not immediately. The task is discarded
        // because Timer cannot await. Overlapping ticks get Busy from the _running guard.
        _periodicTimer = new Timer(_ => _ = CheckAndApplyAsync(), null, interval, interval);
        AppLogger.Info("Update", $"Periodic checks every {interval.TotalMinutes:F0}m");
    }

    public void Dispose()
    {
        // This only stops future ticks. A cycle already in flight runs to completion.
        _periodicTimer?.Dispose();
        _periodicTimer = null;
    }

    // Decides when update outcomes are reported to telemetry.
    private readonly UpdateReportGate _reportGate = new();

}
