/*
 * Drives a small picture-in-picture view: the new-order count sets the badge's visibility, text
 * and size, and a tap runs the callback given at construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace welretec.ViewModels.Pip;

public partial class PipViewModel : ObservableObject
{
    private readonly Action? _openMainWindow;

    /// <summary>
    /// With no callback, opening the main window does nothing.
    /// </summary>
    public PipViewModel() : this(null)
    {
    }

    public PipViewModel(Action? openMainWindow)
    {
        _openMainWindow = openMainWindow;
    }

    /// <summary>
    /// Changing the count also raises change notices for the three badge properties derived from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BadgeText))]
    [NotifyPropertyChangedFor(nameof(ShowBadge))]
    [NotifyPropertyChangedFor(nameof(BadgeFontSize))]
    private int _newOrderCount;

    [ObservableProperty]
    private bool _isShown = true;

    public bool ShowBadge => NewOrderCount > 0;

    /// <summary>
    /// For example, 150 shows "99+" at size 15, while zero or a negative count gives empty text.
    /// </summary>
    public string BadgeText => NewOrderCount > 0
        ? (NewOrderCount >= 100 ? "99+" : NewOrderCount.ToString())
        : "";

    public double BadgeFontSize => NewOrderCount >= 100 ? 15 : 18;

    [RelayCommand]
    private void OpenMainWindow()
    {
        _openMainWindow?.Invoke();
    }

    public void HandleTap()
    {
        OpenMainWindow();
    }
}
