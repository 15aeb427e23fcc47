/*
 * Backs an order notification popup that shows order details and an editable preparation time,
 * stepped by 5 minutes and guarded at 5 and 40. Accept, Reject and Close only raise events
 * carrying the order id, plus the prep time on accept, so an owner must subscribe to act on them.
 * Setting SuggestedPrepMinutes updates the suggestion label and WindowHeight together.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;

namespace welretec.ViewModels.Notification;

public partial class NotificationViewModel : ViewModelBase
{
    public const double PopupBodyHeight = 278d;
    public const double BubbleGap = 8d;
    public const double BubbleHeight = 44d;

    [ObservableProperty]
    private string _orderId = "";

    [ObservableProperty]
    private string _orderNumber = "";

    [ObservableProperty]
    private int _quantity;

    [ObservableProperty]
    private decimal _price;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private int _prepTime = Order.DefaultPrepMinutes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSuggestedPrepTime))]
    [NotifyPropertyChangedFor(nameof(SuggestedPrepMinutesLabel))]
    [NotifyPropertyChangedFor(nameof(WindowHeight))]
    private int? _suggestedPrepMinutes;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SuggestedNoticePrefix))]
    private bool? _suggestedBasedOnStoreHistory;

    public bool HasSuggestedPrepTime => SuggestedPrepMinutes.HasValue;

    /// <summary>
    /// With no suggestion this reads 0분, so it is only meaningful while HasSuggestedPrepTime is
    /// true.
    /// </summary>
    public string SuggestedPrepMinutesLabel => $"{SuggestedPrepMinutes ?? 0}분";

    /// <summary>
    /// Null and false both pick the longer wording; only an explicit true picks the store-history
    /// one.
    /// </summary>
    public string SuggestedNoticePrefix =>
        SuggestedBasedOnStoreHistory == true
            ? "주문내역 기반으로 "
            : "예시마켓의 주문내역 기반으로 ";

    /// <summary>
    /// WindowHeight is re-announced whenever SuggestedPrepMinutes changes, so a bound view resizes
    /// between 330 and 278 as a suggestion appears or is cleared.
    /// </summary>
    public double WindowHeight => HasSuggestedPrepTime ? 330d : PopupBodyHeight;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPendingMore))]
    [NotifyPropertyChangedFor(nameof(PendingMoreText))]
    private int _pendingMoreCount;

    public bool HasPendingMore => PendingMoreCount > 0;

    public string PendingMoreText => $"외 {PendingMoreCount}건 대기";
    
    public event System.Action<string, int>? OnAccept;
    public event System.Action<string>? OnReject;
    public event System.Action? OnClose;

    [RelayCommand]
    private void IncreasePrepTime()
    {
        // The bound is checked before adding, so 35 becomes 40, and at 40 the command does
        // nothing.
        if (CanIncrease)
            PrepTime += 5;
    }

    [RelayCommand]
    private void DecreasePrepTime()
    {
        // From 10 this gives 5; at 5 the command does nothing.
        if (CanDecrease)
            PrepTime -= 5;
    }

    [RelayCommand]
    private void Accept()
    {
        OnAccept?.Invoke(OrderId, PrepTime);
    }

    [RelayCommand]
    private void Reject()
    {
        OnReject?.Invoke(OrderId);
    }

    [RelayCommand]
    private void Close()
    {
        OnClose?.Invoke();
    }

    public bool CanIncrease => PrepTime < 40;

    public bool CanDecrease => PrepTime > 5;

    /// <summary>
    /// CanIncrease and CanDecrease are computed, so they are re-announced here on every PrepTime
    /// change to keep bindings current.
    /// </summary>
    partial void OnPrepTimeChanged(int value)
    {
        OnPropertyChanged(nameof(CanIncrease));
        OnPropertyChanged(nameof(CanDecrease));
    }
}
