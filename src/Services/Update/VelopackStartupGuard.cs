using System;
using System.IO;
using Velopack.Locators;

namespace welretec.Services.Update;

/// <summary>
/// Detects the apply→restart race: an update-extract that is still holding the
/// Velopack apply lock (&lt;packages&gt;/.velopack_lock) while the app starts.
/// While that lock is held by another process, any exclusive open fails with a
/// sharing violation — that is the "an update is still in progress" signal.
/// </summary>
public static class VelopackStartupGuard
{
    public const string LockFileName = ".velopack_lock";

    /// <summary>Classifies the "update process exited too soon" Velopack startup error. Case-insensitive substring match on the message.</summary>
    public static bool IsUpdateExeExitedTooSoon(Exception ex) =>
        ex.Message.Contains("exited too soon", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True if the Velopack apply lock (<paramref name="lockFilePath"/>) exists AND is
    /// currently held exclusively by another process (opened with FileShare.None →
    /// sharing violation). False if the file is absent or readable-but-unheld.
    /// </summary>
    public static bool IsApplyLockHeld(string lockFilePath)
    {
        // An absent or unnamed lock counts as "no update in progress".
        if (string.IsNullOrEmpty(lockFilePath) || !File.Exists(lockFilePath)) return false;
        try
        {
            // Opening ReadWrite with FileShare.None succeeds only when no other handle is open.
            // The using releases it at once so this probe never holds the lock itself.
            using var _ = new FileStream(lockFilePath, FileMode.Open,
                                         FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Access denied is read the same way as a sharing violation: treat the update as still
            // running.
            return true;
        }
    }

    /// <summary>
    /// The Velopack apply-lock path (PackagesDir/.velopack_lock), resolved lazily so
    /// non-Velopack environments (dev running from source dir) don't trip it.
    /// </summary>
    public static string? DefaultLockFilePath()
    {
        try
        {
            // Prefers the locator already in use and falls back to the platform default when there
            // is none.
            var dir = VelopackLocator.Current?.PackagesDir
                      ?? VelopackLocator.CreateDefaultForPlatform(null).PackagesDir;
            return string.IsNullOrEmpty(dir) ? null : Path.Combine(dir, LockFileName);
        }
        catch
        {
            // Any resolution failure yields null, so callers have no lock path to probe.
            return null;
        }
    }
}
