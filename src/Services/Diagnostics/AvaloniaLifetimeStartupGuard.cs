/*
 * Decides whether an exception is a NullReferenceException thrown inside the Avalonia desktop
 * lifetime's StartCore. It checks the exception's TargetSite first and reads the stack trace text
 * only when TargetSite is missing.
 */
using System.Runtime.ExceptionServices;

namespace welretec.Services.Diagnostics;

/// <summary>
/// ClassicDesktopStyleApplicationLifetime.StartCore에서 종료 레이스로 발생한 NullReferenceException인지 판별한다.
/// </summary>
public static class AvaloniaLifetimeStartupGuard
{
    private const string LifetimeTypeName = "Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime";
    private const string StartCoreMethodName = "StartCore";
    private const string StartCoreStackFrame = LifetimeTypeName + "." + StartCoreMethodName + "(";

    public static bool IsLifetimeShutdownRace(Exception ex)
    {
        if (ex is not NullReferenceException) return false;

        var targetSite = ex.TargetSite;

        if (targetSite?.Name == StartCoreMethodName &&
            targetSite.DeclaringType?.FullName == LifetimeTypeName)
            return true;

        // A known target site in any other method settles the answer as false.
        if (targetSite is not null) return false;

        var stackTrace = ex.StackTrace;
        if (string.IsNullOrWhiteSpace(stackTrace)) return false;

        var firstFrame = stackTrace.TrimStart()
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)[0].Trim();

        // The trailing "(" keeps a longer method name that merely begins with StartCore from
        // matching this frame.
        return firstFrame.StartsWith("at " + StartCoreStackFrame, StringComparison.Ordinal);
    }
}
