/*
 * Plays a notification sound either once or every four seconds. On Windows it uses the winmm MCI
 * string interface, and on macOS it launches afplay. The sound comes from an embedded WAV asset
 * that is copied once to the temp directory. On Windows a volume-scaled copy is cached for each
 * whole percent and opened under one MCI alias per instance. A single lock guards the alias, the
 * playing flag and a generation counter, so timer callbacks, Stop and Dispose never interleave
 * device commands.
 */
using System;
using System.IO;
using System.Threading;
using Avalonia;
using Avalonia.Platform;

namespace welretec.Services.Notification
{
    public class AudioManager : INotificationSound, IDisposable
    {
        /// <summary>
        /// A GUID in N format makes the alias unique to each instance, so two instances never
        /// address the same MCI device.
        /// </summary>
        private readonly string _mciAlias = $"karrotpos_{Guid.NewGuid():N}";
        /// <summary>
        /// Monitor locks are reentrant, so StartRepeating can call PlayOnce, and PlayOnce can call
        /// PlayWindows, while this lock is already held.
        /// </summary>
        private readonly object _mciLock = new object();
        private float _volume = 0.6f;
        public float Volume
        {
            get => _volume;
            // Out-of-range values are clamped, so 1.5 becomes 1.0 and -0.2 becomes 0.
            set => _volume = Math.Clamp(value, 0f, 1f);
        }

        /// <summary>
        /// Any string other than "low" or "high", including null, maps to the default 0.6.
        /// </summary>
        public static float VolumeFromLevel(string level) =>
            level == "low" ? 0.3f : (level == "high" ? 1.0f : 0.6f);

        /// <summary>
        /// This is true only while the alias refers to an open device, so Stop sends a close only
        /// when there is something to close.
        /// </summary>
        private bool _mciOpened;
        private const string SoundAssetUri = "avares://obnelor-pos-windows7-embedded/Assets/Sound/pickup_notification_sound.wav";

        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int mciSendString(string command, System.Text.StringBuilder buffer, int bufferSize, nint hwndCallback);
        [System.Runtime.InteropServices.DllImport("winmm.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int mciGetErrorString(int errorCode, System.Text.StringBuilder buffer, int bufferSize);
        
        private System.Threading.Timer _repeatTimer;
        private bool _isPlaying;
        
        private bool _disposed;
        /// <summary>
        /// StartRepeating and Stop both increment this value. Each timer callback carries the value
        /// it was created with and does nothing once that value differs, so a callback already
        /// queued when Stop ran cannot play again.
        /// </summary>
        private int _playbackGeneration;

        public bool IsPlaying => _isPlaying;

        public void StartRepeating()
        {
            int generation;
            lock (_mciLock)
            {
                // A second call while playing is ignored, which keeps at most one timer alive.
                if (_disposed || _isPlaying) return;
                _isPlaying = true;
                generation = ++_playbackGeneration;
                AppLogger.Info("Audio", "StartRepeating");
                PlayOnce();
                // The first play happens immediately. The timer then fires after 4000 ms and again
                // every 4000 ms.
                _repeatTimer = new System.Threading.Timer(_ => PlayRepeat(generation), null, 4000, 4000);
            }
        }

        private void PlayRepeat(int generation)
        {
            lock (_mciLock)
            {
                if (_disposed || !_isPlaying || generation != _playbackGeneration) return;
                PlayOnce();
            }
        }

        public void Stop()
        {
            lock (_mciLock)
            {
                _isPlaying = false;
                _playbackGeneration++;
                _repeatTimer?.Dispose();
                _repeatTimer = null;

                // Closing the alias silences any sound still playing. The flag is cleared even if
                // the close call throws.
                if (OperatingSystem.IsWindows() && _mciOpened)
                {
                    try
                    {
                        mciSendString($"close {_mciAlias}", null, 0, IntPtr.Zero);
                    }
                    catch { }
                    _mciOpened = false;
                }
            }
        }

        /// <summary>
        /// Failures are logged, not thrown. On platforms other than Windows and macOS this does
        /// nothing.
        /// </summary>
        public void PlayOnce()
        {
            lock (_mciLock)
            {
                if (_disposed) return;
                try
                {
                    if (OperatingSystem.IsWindows())
                    {
                        PlayWindows();
                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        PlayMacOS();
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Audio", "Play failed: " + ex.Message);
                }
            }
        }

        private void PlayWindows()
        {
            string path = EnsureScaledWav(_volume);
            if (path == null) { AppLogger.Error("Audio", "PlayWindows: EnsureScaledWav returned null"); return; }

            lock (_mciLock)
            {
                try
                {
                    // Each play closes and reopens the alias, so the current scaled file is used
                    // and playback restarts from the beginning. If the open fails, _mciOpened
                    // stays false.
                    if (_mciOpened)
                    {
                        mciSendString($"close {_mciAlias}", null, 0, IntPtr.Zero);
                        _mciOpened = false;
                    }
                    int openErr = mciSendString($"open \"{path}\" type waveaudio alias {_mciAlias}", null, 0, IntPtr.Zero);
                    if (openErr != 0) { AppLogger.Error("Audio", $"MCI open failed: {FormatMciError(openErr)} ({path})"); return; }
                    _mciOpened = true;
                    // Without the wait flag, MCI play returns at once, so the lock is not held for
                    // the length of the sound.
                    int playErr = mciSendString($"play {_mciAlias}", null, 0, IntPtr.Zero);
                    if (playErr != 0) AppLogger.Error("Audio", "MCI play failed: " + FormatMciError(playErr));
                    else AppLogger.Info("Audio", "MCI play OK");
                }
                catch (Exception ex)
                {
                    AppLogger.Error("Audio", "Windows play failed: " + ex.Message);
                }
            }
        }

        private static string FormatMciError(int code)
        {
            // The error text is read into a 256-character buffer. The result carries both the
            // numeric code and that text.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
            mciGetErrorString(code, sb, sb.Capacity);
            return $"code={code} msg=\"{sb}\"";
        }

        /// <summary>
        /// afplay is started but not waited for, and disposing the Process releases only the
        /// handle. Volume is formatted with the invariant culture, so 0.6 is never written as 0,6.
        /// </summary>
        private void PlayMacOS()
        {
            string path = EnsureTempWav();
            if (path == null) return;

            try
            {
                using (var p = new System.Diagnostics.Process())
                {
                    p.StartInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "afplay",
                        Arguments = $"-v {_volume.ToString(System.Globalization.CultureInfo.InvariantCulture)} \"{path}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Audio", "macOS play failed: " + ex.Message);
            }
        }

        /// <summary>
        /// The asset is copied to a fixed temp name on first use and reused afterwards. An existing
        /// file is returned without checking its contents, and null means extraction failed.
        /// </summary>
        private static string EnsureTempWav()
        {
            string tempPath = Path.Combine(Path.GetTempPath(), "obnelor_pos_notification.wav");
            if (File.Exists(tempPath)) return tempPath;

            try
            {
                using (var stream = AssetLoader.Open(new Uri(SoundAssetUri)))
                using (var fs = File.Create(tempPath))
                {
                    stream.CopyTo(fs);
                    AppLogger.Info("Audio", "Extracted asset to " + tempPath);
                    return tempPath;
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("Audio", "Asset extract failed: " + ex.Message);
                return null;
            }
        }

        private string EnsureScaledWav(float volume)
        {
            string original = EnsureTempWav();
            if (original == null) return null;
            // Example: volume 0.3 gives pct 30 and obnelor_pos_notification_30.wav, while 1.0
            // plays the original unchanged.
            if (volume >= 0.999f) return original;

            // The volume is rounded to a whole percent for the cache name, so 0.604 and 0.596 both
            // become 60 and share one file.
            int pct = (int)Math.Round(Math.Clamp(volume, 0f, 1f) * 100);
            string scaled = Path.Combine(Path.GetTempPath(), $"obnelor_pos_notification_{pct}.wav");
            if (File.Exists(scaled)) return scaled;
            try
            {
                byte[] data = WavVolume.Scale(File.ReadAllBytes(original), volume);
                // The data is written under a unique temporary name and then moved into place, so
                // the scaled name never points at a half-written file.
                string tmp = Path.Combine(Path.GetTempPath(), $"obnelor_pos_notification_{pct}_{Guid.NewGuid():N}.tmp");
                File.WriteAllBytes(tmp, data);
                try { File.Move(tmp, scaled, overwrite: true); }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                }
                // If the move failed and no file exists under the scaled name, the unscaled
                // original is played instead.
                return File.Exists(scaled) ? scaled : original;
            }
            catch (Exception ex)
            {
                AppLogger.Error("Audio", "EnsureScaledWav failed: " + ex.Message);
                return original;
            }
        }

        /// <summary>
        /// The disposed flag is set before Stop runs, so any timer callback or StartRepeating that
        /// gets the lock afterwards returns at once.
        /// </summary>
        public void Dispose()
        {
            lock (_mciLock)
            {
                if (_disposed) return;
                _disposed = true;
                Stop();
            }
        }
    }
}
