using System.Collections.Concurrent;
using Avalonia;
using Avalonia.Logging;

namespace welretec.Tests;

/// <summary>
/// Avalonia's binding errors (LogArea.Binding, warning and up) from controls bound to the given data contexts. Templated
/// controls report before they join the window's tree, so their DataContext is what ties them to the window.
/// </summary>
internal sealed class BindingErrorLog : ILogSink, IDisposable
{
    private readonly ILogSink? _previous = Logger.Sink;
    private readonly Func<object?, bool> _ours;
    public readonly ConcurrentQueue<string> Entries = new();

    public BindingErrorLog(Func<object?, bool> ours)
    {
        _ours = ours;
        Logger.Sink = this;
    }

    public bool IsEnabled(LogEventLevel level, string area) =>
        (area == LogArea.Binding && level >= LogEventLevel.Warning) || _previous?.IsEnabled(level, area) == true;

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
        Log(level, area, source, messageTemplate, []);

    public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
    {
        if (area == LogArea.Binding && level >= LogEventLevel.Warning && source is StyledElement { DataContext: var dc } && _ours(dc))
            Entries.Enqueue($"{string.Join(" | ", propertyValues)} ({source}, {dc?.GetType().Name})");
        if (_previous?.IsEnabled(level, area) == true) _previous.Log(level, area, source, messageTemplate, propertyValues);
    }

    public void Dispose() => Logger.Sink = _previous;
}
