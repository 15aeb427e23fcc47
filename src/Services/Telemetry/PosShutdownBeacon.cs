/*
 * Sends one shutdown notice to the POS shutdown URL with the account's token headers, blocking the
 * caller for at most three seconds. An atomic static flag lets only the first call with a usable
 * account send. Every failure is logged instead of thrown.
 */
using welretec.Services.Auth;
using welretec.Services.Tls;

namespace welretec.Services.Telemetry;

/// <summary>
/// 앱 종료 시 서버에 알리는 best-effort 동기 비콘.
/// InstallTelemetry.ReportUninstallBlocking 과 동일 패턴 — Wait(타임아웃) + 실패해도 본체에 영향 없음.
/// </summary>
public static class PosShutdownBeacon
{
    private static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Starts at 0 and is never reset, so after the first attempt every later call does nothing,
    /// even if that attempt failed.
    /// </summary>
    private static int _sent; // 1 = 1회만 전송

    public static void SendBlocking(Models.AccountInfo account)
    {
        // Invalid accounts return before the flag is touched, so they do not use up the single
        // send.
        if (account == null || string.IsNullOrEmpty(account.BusinessUserToken) || account.CurrentBaId == 0) return;
        // Exchange returns the old value, so among racing callers only one sees 0 and sends.
        if (Interlocked.Exchange(ref _sent, 1) != 0) return; // 이미 보냈으면 무시

        try
        {
            var headers = new Dictionary<string, string>
            {
                ["X-BUSINESS-USER-TOKEN"] = account.BusinessUserToken,
                ["Account-Type"] = "business_profile",
                ["Account-Id"] = account.CurrentBaId.ToString(),
                ["X-App-Version"] = AppInfo.Version
            };

            // Runs on a pool thread as PostOffThread does; no body argument is passed.
            var task = Task.Run(() =>
                RawHttpsClient.PostAsync(AppConfig.PosShutdownUrl, headers).GetAwaiter().GetResult());

            // On timeout the POST keeps running but is not awaited; the caller moves on.
            if (!task.Wait(SendTimeout))
                AppLogger.Info("Shutdown", "종료 비콘 timeout — 서버 신선도 만료로 수렴");
            else if (task.Result.IsSuccess)
                AppLogger.Info("Shutdown", $"종료 비콘 ok (baId={account.CurrentBaId})");
            else
                AppLogger.Info("Shutdown", $"종료 비콘 실패 HTTP {task.Result.StatusCode}");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Shutdown", "종료 비콘 error: " + ex.Message);
        }
    }
}
