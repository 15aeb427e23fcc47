/*
 * Sends install, liveness and uninstall beacons to the lifecycle URL. Each is a UTF-8 JSON body
 * that BuildBody makes from a stored install id plus machine, OS, browser and hardware fields.
 * SEEN authenticates with the signed-in account's token headers. INSTALL and UNINSTALL use the
 * shared-secret headers and are skipped when the app is not installed or the secret is empty. The
 * install id is created on first use and saved under install_id, so beacons from one installation
 * carry the same id until ReportUninstallBlocking removes it along with telemetry_queue. Every
 * POST runs on a pool thread via PostOffThread, and send errors are logged rather than rethrown.
 */
using System.Text.Json;
using welretec.Services.Auth;
using welretec.Services.Diagnostics;

namespace welretec.Services.Telemetry
{
    /// 설치(INSTALL) / 생존(SEEN) / 제거(UNINSTALL) 비콘.
    /// machineName·os·arch·ramMb·cpu·defaultBrowser 수집.
    public static class InstallTelemetry
    {
        /// <summary>
        /// Storage key for the install id; read by every beacon and deleted by the uninstall path.
        /// </summary>
        private const string InstallIdKey = "install_id";
        private const string EventInstall = "INSTALL";
        private const string EventSeen = "SEEN";
        private const string EventUninstall = "UNINSTALL";
        /// <summary>
        /// Longest time ReportUninstallBlocking holds its caller; after that the POST is left
        /// running and its result is never read.
        /// </summary>
        private static readonly TimeSpan UninstallTimeout = TimeSpan.FromSeconds(10);

        /// 생존신호 — 로그인 계정 토큰으로 인증
        public static async Task ReportSeenAsync(Models.AccountInfo account)
        {
            // The account checks matter because the token and CurrentBaId fill the auth headers
            // below; a missing token or a zero id sends nothing.
            if (!AppInfo.IsInstalled) return;
            if (account == null || string.IsNullOrEmpty(account.BusinessUserToken) || account.CurrentBaId == 0) return;
            try
            {
                // Reuses the stored id or creates and saves one, so a SEEN sent before any INSTALL
                // still fixes the id for later beacons.
                var installId = await GetOrCreateInstallIdAsync();
                var body = BuildBody(installId, EventSeen);
                var headers = new System.Collections.Generic.Dictionary<string, string>
                {
                    ["X-BUSINESS-USER-TOKEN"] = account.BusinessUserToken,
                    ["Account-Type"] = "business_profile",
                    ["Account-Id"] = account.CurrentBaId.ToString(),
                    ["X-App-Version"] = AppInfo.Version,
                    ["Content-Type"] = "application/json"
                };
                // A non-success status is only logged; network, storage or detection exceptions
                // land in the catch below.
                var res = await PostOffThread(body, headers);
                AppLogger.Info("Telemetry", $"SEEN beacon {(res.IsSuccess ? "ok" : $"failed HTTP {res.StatusCode}")} (install={installId})");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Telemetry", "SEEN beacon error: " + ex.Message);
            }
        }

        /// 설치 신호 — 공유 시크릿(X-POS-Key)으로 인증
        public static async Task ReportInstallAsync()
        {
            // Both shared-secret beacons share one gate: installed app and non-empty secret.
            if (!ShouldReportStaticSecretPath()) return;
            try
            {
                var installId = await GetOrCreateInstallIdAsync();
                var body = BuildBody(installId, EventInstall);
                var res = await PostOffThread(body, StaticSecretHeaders());
                AppLogger.Info("Telemetry", $"INSTALL beacon {(res.IsSuccess ? "ok" : $"failed HTTP {res.StatusCode}")} (install={installId})");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Telemetry", "INSTALL beacon error: " + ex.Message);
            }
        }

        /// 제거 신고 — 동기 호출, 타임아웃까지 Wait.
        public static void ReportUninstallBlocking()
        {
            // Unlike the other beacons, this one only reads the id and never creates one, so an
            // installation with no stored id sends no UNINSTALL.
            if (!ShouldReportStaticSecretPath()) return;
            var storage = new LocalStorageService(null);
            // Blocks on the async load because this method is synchronous.
            var installId = storage.LoadAsync<string>(InstallIdKey).GetAwaiter().GetResult();
            if (string.IsNullOrEmpty(installId)) return;
            try
            {
                // The finally below runs after success, timeout or error alike, so the id and
                // queue are gone whatever the server answered.
                var body = BuildBody(installId, EventUninstall);
                var t = PostOffThread(body, StaticSecretHeaders());
                // Wait returns false after 10 seconds; a faulted task makes Wait throw an
                // AggregateException, which the catch logs.
                if (!t.Wait(UninstallTimeout))
                    AppLogger.Info("Telemetry", "UNINSTALL beacon timed out");
                else if (t.Result.IsSuccess)
                    AppLogger.Info("Telemetry", $"UNINSTALL beacon ok (install={installId})");
                else
                    AppLogger.Info("Telemetry", $"UNINSTALL beacon failed HTTP {t.Result.StatusCode}");
            }
            catch (Exception ex)
            {
                AppLogger.Error("Telemetry", "UNINSTALL beacon error: " + ex.Message);
            }
            finally
            {
                // install_id/재전송 큐 정리
                storage.Remove(InstallIdKey);
                storage.Remove("telemetry_queue");
            }
        }

        /// <summary>
        /// Task.Run runs the client's awaits with no caller synchronization context, so a caller
        /// that blocks on the returned task is not waiting on its own thread.
        /// </summary>
        private static Task<Tls.HttpResponse> PostOffThread(
            byte[] body, System.Collections.Generic.Dictionary<string, string> headers)
        {
            return Task.Run(
                () => Tls.RawHttpsClient.PostBytesAsync(AppConfig.LifecycleUrl, body, headers)
                    .GetAwaiter().GetResult());
        }

        /// <summary>
        /// Returns true only for an installed app whose build has a non-empty shared secret.
        /// </summary>
        private static bool ShouldReportStaticSecretPath()
        {
            if (!AppInfo.IsInstalled) return false;
            if (string.IsNullOrEmpty(AppConfig.PosLogSharedSecret)) return false; // 미설정 빌드는 skip
            return true;
        }

        /// User-Agent + X-POS-Key + Content-Type 헤더
        private static System.Collections.Generic.Dictionary<string, string> StaticSecretHeaders()
        {
            // No User-Agent goes into the SEEN headers; this set replaces account auth with
            // X-POS-Key.
            return new System.Collections.Generic.Dictionary<string, string>
            {
                ["User-Agent"] = AppConfig.PosUserAgent,
                ["X-POS-Key"] = AppConfig.PosLogSharedSecret,
                ["X-App-Version"] = AppInfo.Version,
                ["Content-Type"] = "application/json"
            };
        }

        /// 비콘 본문(JSON) — 설치 정보 + 하드웨어 필드
        private static byte[] BuildBody(string installId, string evt)
        {
            // When Detect returns null, the four hardware fields serialize as JSON null rather
            // than being left out.
            var hw = HardwareSpecInfo.Detect(); // 실패 시 null
            // Machine name and OS string are cut to 128 and 64 characters; arch follows the
            // process bitness, so a 32-bit process on 64-bit Windows reports x86.
            var body = new Dictionary<string, object?>
            {
                ["installId"] = installId,
                ["event"] = evt,
                ["appVersion"] = AppInfo.Version,
                ["buildId"] = BuildId,
                ["machineName"] = Safe(Environment.MachineName, 128),
                ["os"] = Safe(Environment.OSVersion.ToString(), 64),
                ["arch"] = Environment.Is64BitProcess ? "x64" : "x86",
                ["defaultBrowser"] = DefaultBrowserTag(),
                ["ramMb"] = hw?.RamMb,
                ["cpuName"] = hw?.CpuName,
                ["cpuCores"] = hw?.CpuCores,
                ["cpuSimd"] = hw?.CpuSimd
            };
            // Default serializer options keep the dictionary keys exactly as written, e.g.
            // installId and cpuSimd.
            return System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        }

        /// <summary>
        /// An empty stored value counts as missing and is replaced by a new id.
        /// </summary>
        private static async Task<string> GetOrCreateInstallIdAsync()
        {
            var storage = new LocalStorageService(null);
            var existing = await storage.LoadAsync<string>(InstallIdKey);
            if (!string.IsNullOrEmpty(existing)) return existing;
            // Guid.ToString() gives the 36-character hyphenated form.
            var fresh = Guid.NewGuid().ToString();
            await storage.SaveAsync(InstallIdKey, fresh);
            return fresh;
        }

        /// <summary>
        /// Returns null when no default browser is detected.
        /// </summary>
        private static string? DefaultBrowserTag()
        {
            var info = DefaultBrowserInfo.Detect();
            if (info == null) return null;
            // Prefers the executable name and falls back to ProgId, cut to 64 characters.
            return Safe(!string.IsNullOrEmpty(info.ExeName) ? info.ExeName : info.ProgId, 64);
        }

        /// <summary>
        /// Null and empty come back unchanged; e.g. a 200-character string with max 128 keeps its
        /// first 128 characters.
        /// </summary>
        private static string? Safe(string? s, int max)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length > max ? s.Substring(0, max) : s;
        }

        /// <summary>
        /// Read on each access: the AssemblyMetadata entry keyed BuildId from the running assembly,
        /// or null when there is none.
        /// </summary>
        private static string? BuildId =>
            System.Reflection.Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
                .OfType<System.Reflection.AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == "BuildId")?.Value;
    }
}
