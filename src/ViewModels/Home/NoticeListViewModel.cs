/*
 * Pages the POS notice list three items at a time, keeping a zero-based Page and the server's
 * TotalCount. Each page change reloads only that page from the notice API and replaces the
 * contents of Notices. A failed load shows an empty list with a count of zero. Opening a notice is
 * delegated to the callback supplied by the owner.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;

namespace welretec.ViewModels.Home;

/// <summary>포스 공지 목록 + 페이지네이션(홈 카드 하단). 표시 단위 3건/페이지.</summary>
public partial class NoticeListViewModel : ObservableObject
{
    public const int PageSize = 3;

    private readonly INoticeApiService _api;
    private readonly Action<NoticeItem> _openNotice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPrevPage), nameof(HasNextPage))]
    private int _page;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNextPage))]
    private int _totalCount;

    [ObservableProperty] private bool _isEmpty = true;

    public ObservableCollection<NoticeItem> Notices { get; } = new();

    public bool HasPrevPage => Page > 0;
    /// <summary>
    /// For example, with Page 1 and TotalCount 7, (1+1)*3 = 6 &lt; 7 gives true, and page 2 holds
    /// item 7; with TotalCount 6 it gives false.
    /// </summary>
    public bool HasNextPage => (Page + 1) * PageSize < TotalCount;

    public NoticeListViewModel(INoticeApiService api, Action<NoticeItem> openNotice)
    {
        _api = api;
        _openNotice = openNotice;
    }

    public async Task LoadAsync()
    {
        try
        {
            var page = await _api.GetNoticesAsync(Page, PageSize);
            // The list is cleared only after the call succeeds, so the old items stay visible
            // while a page loads.
            Notices.Clear();
            foreach (var n in page.Items) Notices.Add(n);
            TotalCount = page.TotalCount;
        }
        catch (Exception ex)
        {
            AppLogger.Warn("Notice", $"공지 조회 실패 — 빈 상태로 표시합니다: {ex.Message}");
            Notices.Clear();
            TotalCount = 0;
        }
        // Based on the items actually received rather than on TotalCount.
        IsEmpty = Notices.Count == 0;
    }

    [RelayCommand(CanExecute = nameof(HasPrevPage))]
    private async Task PrevPage()
    {
        // Page changes before the load. If the load fails, TotalCount becomes 0, which disables
        // Next but leaves Prev enabled for going back.
        Page--;
        await LoadAsync();
    }

    [RelayCommand(CanExecute = nameof(HasNextPage))]
    private async Task NextPage()
    {
        Page++;
        await LoadAsync();
    }

    [RelayCommand]
    private void OpenNotice(NoticeItem? notice)
    {
        if (notice == null) return;
        _openNotice(notice);
    }

    /// <summary>
    /// RelayCommand does not re-query CanExecute on its own, so the buttons are refreshed whenever
    /// Page or TotalCount changes.
    /// </summary>
    partial void OnPageChanged(int value)
    {
        PrevPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }

    partial void OnTotalCountChanged(int value)
    {
        PrevPageCommand.NotifyCanExecuteChanged();
        NextPageCommand.NotifyCanExecuteChanged();
    }
}
