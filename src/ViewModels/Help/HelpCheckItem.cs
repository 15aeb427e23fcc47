/*
 * Models one help checklist entry that is answered by a checkbox, a browser-setup choice or a
 * printer-comparison choice, depending on its two flags. Choosing an option sets IsChecked from
 * the chosen result. Each change to a selection or to IsChecked calls AnswerChanged, so an owner
 * that sets the callback can recount progress.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace welretec.ViewModels.Help;

public sealed record BrowserSetupOption(BrowserSetupResult Result, string Label);

public sealed record PrinterComparisonOption(PrinterComparisonResult Result, string Label);

public partial class HelpCheckItem : ObservableObject
{
    [ObservableProperty]
    private BrowserSetupOption? _selectedBrowserSetup;

    [ObservableProperty]
    private PrinterComparisonOption? _selectedComparison;

    public string Title { get; }

    public string Detail { get; }

    public bool RequiresPrinterComparison { get; }

    public bool RequiresBrowserSetup { get; }

    [ObservableProperty]
    private bool _isChecked;

    public bool RequiresSelection => RequiresPrinterComparison || RequiresBrowserSetup;

    /// <summary>브라우저 설정 콤보를 보일지. 두 플래그가 다 있으면 출력 비교 콤보만 보인다.</summary>
    public bool ShowsBrowserSetupOptions => RequiresBrowserSetup && !RequiresPrinterComparison;

    /// <summary>
    /// A printer comparison takes priority, matching which combo is shown. For example, with both
    /// flags set, a browser choice but no comparison leaves the item unanswered. A checkbox-only
    /// item needs IsChecked.
    /// </summary>
    public bool IsAnswered => RequiresPrinterComparison
        ? SelectedComparison != null
        : RequiresBrowserSetup
            ? SelectedBrowserSetup != null
            : IsChecked;

    public IReadOnlyList<BrowserSetupOption> BrowserSetupOptions { get; } = new BrowserSetupOption[]
    {
        new(BrowserSetupResult.Configured, "설정했어요"),
        new(BrowserSetupResult.UnableToConfigure, "설정하지 못했어요"),
    };

    public IReadOnlyList<PrinterComparisonOption> ComparisonOptions { get; } = new PrinterComparisonOption[]
    {
        new(PrinterComparisonResult.PrintsAfterClosing, "다른 프로그램을 종료하니 나와요"),
        new(PrinterComparisonResult.StillNotPrinting, "다른 프로그램을 종료해도 안 나와요"),
        new(PrinterComparisonResult.NotChecked, "확인하지 못했어요"),
    };

    /// <summary>
    /// Left null, changes notify no one.
    /// </summary>
    internal Action? AnswerChanged { get; set; }

    public HelpCheckItem(
        string title,
        string detail = "",
        bool requiresPrinterComparison = false,
        bool requiresBrowserSetup = false)
    {
        Title = title;
        Detail = detail;
        RequiresPrinterComparison = requiresPrinterComparison;
        RequiresBrowserSetup = requiresBrowserSetup;
    }

    partial void OnSelectedBrowserSetupChanged(BrowserSetupOption? value)
    {
        // Only Configured checks the item. UnableToConfigure or a cleared selection unchecks it.
        IsChecked = value?.Result == BrowserSetupResult.Configured;
        AnswerChanged?.Invoke();
    }

    partial void OnSelectedComparisonChanged(PrinterComparisonOption? value)
    {
        // NotChecked counts the same as no choice. If IsChecked flips here, OnIsCheckedChanged
        // also runs, so AnswerChanged fires twice for one selection.
        IsChecked = value != null && value.Result != PrinterComparisonResult.NotChecked;
        AnswerChanged?.Invoke();
    }

    partial void OnIsCheckedChanged(bool value) => AnswerChanged?.Invoke();
}
