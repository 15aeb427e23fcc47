/*
 * Opens the help request window headless over an owner window, picks the Printer problem and
 * checks that every checklist title is drawn, with check boxes for three items and a three-option
 * combo for the comparison item. Ticking the boxes and choosing the combo's first option flows
 * back into the view model through bindings and enables the 다음 button. Pressing Escape then closes
 * the window, which completes the ShowAsync task and leaves the view model closed.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using welretec.Services.Diagnostics;
using welretec.ViewModels.Help;
using welretec.Views.Help;

namespace welretec.Tests.Help;

public class HelpRequestWindowTests
{
    [AvaloniaFact]
    public async Task Window_draws_the_checklist_answering_it_enables_next_and_Esc_closes()
    {
        var vm = new HelpRequestViewModel(requiresStoreName: true, send: (_, _) => Task.FromResult(LogReportResult.Success));
        var owner = new Window();
        owner.Show();
        var shown = HelpRequestWindow.ShowAsync(vm, owner);
        // ShowAsync returns only a task, so the window is found as the owner's single owned
        // window.
        var window = Assert.IsType<HelpRequestWindow>(Assert.Single(owner.OwnedWindows));

        vm.SelectProblemCommand.Execute(HelpProblem.Printer);
        Dispatcher.UIThread.RunJobs();
        var texts = Visible<TextBlock>(window).Select(t => t.Text).ToList();
        Assert.All(vm.Checklist, item => Assert.Contains(item.Title, texts));
        // Three items are ticked; the comparison item is answered with its combo instead.
        var checkBoxes = Visible<CheckBox>(window).ToList();
        Assert.Equal(3, checkBoxes.Count);
        var combo = Assert.Single(Visible<ComboBox>(window));
        Assert.Equal(3, combo.ItemCount);

        foreach (var checkBox in checkBoxes) checkBox.IsChecked = true;
        combo.SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.Checklist.All(i => i.IsChecked));
        Assert.True(vm.PrintsOnlyAfterClosingOthers);
        Assert.True(Visible<Button>(window).Single(b => b.Content is TextBlock { Text: "다음" }).IsEffectivelyEnabled);

        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Dispatcher.UIThread.RunJobs();
        Assert.True(shown.IsCompleted);
        Assert.False(vm.IsOpen);
        owner.Close();
    }

    private static IEnumerable<T> Visible<T>(Window window) where T : Control
        => window.GetVisualDescendants().OfType<T>().Where(c => c.IsEffectivelyVisible);
}
