using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace welretec.Services;

/// <summary>
/// 한 사용자당 한 인스턴스. 소유권은 로컬 데이터 폴더의 잠금 파일(FileShare.None)로, 활성화 신호는
/// 이름 있는 파이프(Linux 에서는 Unix 도메인 소켓)로 주고받는다. 두 번째 실행은 첫 인스턴스에 신호만 보내고 끝난다.
/// </summary>
public static class SingleInstance
{
    private static readonly string LockPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObnelorPos", "instance.lock");

    // Named pipes are machine-wide on Windows, so the name carries the user like the lock folder does.
    private static readonly string PipeName = "ObnelorPos-" + Environment.UserName;

    private static FileStream? _lockFile;
    private static CancellationTokenSource? _listening;

    /// <summary>이 프로세스가 잠금을 잡은 첫 인스턴스인지. <see cref="TryAcquireOwnership"/> 뒤에 읽는다.</summary>
    public static bool IsFirstInstance { get; private set; }

    /// <summary>잠금 파일을 독점으로 연다. 다른 인스턴스가 쥐고 있으면 <see cref="IsFirstInstance"/> 는 false.</summary>
    public static void TryAcquireOwnership()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LockPath)!);
            _lockFile = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            IsFirstInstance = true;
        }
        catch (IOException)
        {
            IsFirstInstance = false;
        }
    }

    /// <summary>실행 중인 첫 인스턴스에 창을 앞으로 가져오라는 신호를 보낸다. 닿지 못하면 로그만 남긴다.</summary>
    public static void SignalRunningInstance()
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // The first instance may still be starting up, so the connect waits a little.
            client.Connect(3000);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            AppLogger.Warn("App", "실행 중인 인스턴스에 신호를 보내지 못했어요: " + ex.Message);
        }
    }

    /// <summary>
    /// 두 번째 실행의 신호를 기다린다. 신호마다 <paramref name="onActivate"/> 를 백그라운드 스레드에서 부른다.
    /// </summary>
    public static void StartListening(Action onActivate)
    {
        _listening = new CancellationTokenSource();
        _ = ListenAsync(onActivate, _listening.Token);
    }

    /// <summary>신호 대기를 멈추고 잠금을 푼다.</summary>
    public static void Release()
    {
        _listening?.Cancel();
        _listening = null;
        _lockFile?.Dispose();
        _lockFile = null;
    }

    private static async Task ListenAsync(Action onActivate, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                // One connection per server stream; each signal gets a fresh one.
                await using var server = new NamedPipeServerStream(
                    PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await server.WaitForConnectionAsync(ct).ConfigureAwait(false);
                onActivate();
            }
        }
        catch (OperationCanceledException)
        {
            // Release
        }
        catch (Exception ex)
        {
            AppLogger.Warn("App", "단일 인스턴스 신호 대기 중단: " + ex.Message);
        }
    }
}
