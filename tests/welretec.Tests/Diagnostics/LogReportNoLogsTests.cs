using welretec.Services;
using welretec.Services.Diagnostics;

namespace welretec.Tests.Diagnostics;

/// <summary>Runs alone: today's app log is moved aside for a moment, and no other test may log meanwhile.</summary>
[CollectionDefinition("app log aside", DisableParallelization = true)]
public sealed class AppLogAsideCollection
{
}

[Collection("app log aside")]
public class LogReportNoLogsTests
{
    [Fact]
    public async Task Help_request_without_an_app_log_sends_nothing()
    {
        AppLogger.Info("Test", "app log exists");
        var log = AppLogger.CurrentLogPath;
        var aside = log + ".aside";
        File.Move(log, aside, overwrite: true);
        LogReportResult result;
        try
        {
            result = await LogReportService.SendUnauthenticatedAsync("매장", "메모");
        }
        finally
        {
            // Puts the log back, keeping anything written to a new file meanwhile.
            var written = File.Exists(log) ? File.ReadAllText(log) : "";
            File.Move(aside, log, overwrite: true);
            File.AppendAllText(log, written);
        }

        Assert.Equal(LogReportResult.NoLogs, result);
    }
}
