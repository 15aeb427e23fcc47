using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using welretec.Models;
using welretec.Services;
using welretec.Services.Api;

namespace welretec.ViewModels.MenuManagement
{
    /// <summary>
    /// 메뉴 관리 탭의 아이템 ViewModel (CommunityToolkit.Mvvm 기반)
    /// 서버 응답 전까지 로컬 상태를 낙관적으로만 반영
    /// </summary>
    public partial class MenuItemViewModel : ObservableObject, IDisposable
    {
        private readonly IMenuApiService _api;
        private LeasedResourceCache<Bitmap>.Lease? _imageLease;
        private CancellationTokenSource? _imageLoad;
        private bool _disposed;

        [ObservableProperty] private string _id = "";
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private int _price;
        [ObservableProperty] private string? _mainImageUrl;
        [ObservableProperty] private Bitmap? _imageSource;
        [ObservableProperty] private MenuStatus _status;
        [ObservableProperty] private MenuDiscount? _discount;

        /// <summary>
        /// PATCH 요청이 진행 중일 때 true — UI 측에서 버튼 disable 등에 활용
        /// CommunityToolkit 소스 생성기가 IsUpdating 프로퍼티를 자동 생성
        /// </summary>
        [ObservableProperty] private bool _isUpdating;

        // 변경 성공 시 DataGridViewModel _default로 통지하기 위한 콜백
        private readonly Action<MenuStatus>? _onSuccess;
        // 변경 실패 시 DataGridViewModel에 롤백 통지하기 위한 콜백
        private readonly Action? _onError;

        public bool IsOpen => Status == MenuStatus.Open;
        public bool IsSoldOut => Status == MenuStatus.SoldOut;
        public bool IsClose => Status == MenuStatus.Close;

        /// <summary>The row's status chips share this radio group; unique per row.</summary>
        public string StatusGroupName => "menuStatus-" + Id;

        partial void OnStatusChanged(MenuStatus value)
        {
            // The Is* flags are computed from Status, so their change must be raised here.
            OnPropertyChanged(nameof(IsOpen));
            OnPropertyChanged(nameof(IsSoldOut));
            OnPropertyChanged(nameof(IsClose));
        }

        // --- 가격 표시 (XAML ItemRow에서 사용; 하드코딩 "원"은 i18n 장벽) ---

        public string PriceText => $"{Price:N0}원";
        public string OriginalPriceText => $"{Price:N0}원";

        /// <summary>
        /// Price &gt; 0 also guards the division by Price in DiscountPercentText.
        /// </summary>
        public bool HasValidDiscount => Discount is not null && Price > 0;

        public string DiscountPercentText
        {
            get
            {
                if (!HasValidDiscount) return "";
                // For example, 1500 off 6000 shows 25%, and a Rate value of 0.15 shows 15%.
                int percent = Discount!.DiscountMethod != DiscountMethod.Rate
                    ? (int)Math.Round(Discount.DiscountValue / Price * 100)
                    : (int)Math.Round(Discount.DiscountValue * 100);
                return $"{percent}%";
            }
        }

        public string DiscountedPriceText
        {
            get
            {
                if (!HasValidDiscount) return PriceText;
                return $"{ComputeDiscountedPrice():N0}원";
            }
        }

        partial void OnPriceChanged(int value)
        {
            OnPropertyChanged(nameof(PriceText));
            OnPropertyChanged(nameof(OriginalPriceText));
            OnPropertyChanged(nameof(DiscountedPriceText));
            OnPropertyChanged(nameof(DiscountPercentText));
            OnPropertyChanged(nameof(HasValidDiscount));
        }

        partial void OnDiscountChanged(MenuDiscount? value)
        {
            OnPropertyChanged(nameof(DiscountPercentText));
            OnPropertyChanged(nameof(DiscountedPriceText));
            OnPropertyChanged(nameof(HasValidDiscount));
        }

        private int ComputeDiscountedPrice()
        {
            if (Discount == null) return Price;

            //   - Rate: Math.round((price - price * discountValue) / 10) * 10 (10원 단위 반올림)
            //   - 그 외:   price - discountValue (절대 값 차감)
            var discounted = Discount.DiscountMethod == DiscountMethod.Rate
                ? (int)(Math.Round((Price - Price * Discount.DiscountValue) / 10) * 10)
                : Price - (int)Discount.DiscountValue;

            // A fixed discount larger than the price is clamped, e.g. 5000 off 3000 gives 0.
            return discounted < 0 ? 0 : discounted;
        }

        // --- 콤보창 SelectionChanged → Command로 전환 (MVVM 위반 해소) ---
        // RelayCommand는 XAML에서 string CommandParameter를 받아 switch로 목표 상태 결정
        [RelayCommand]
        private Task ChangeStatus(string statusName)
        {
            return statusName switch
            {
                "Open" => ApplyStatusAsync(MenuStatus.Open),
                "SoldOut" => ApplyStatusAsync(MenuStatus.SoldOut),
                "Close" => ApplyStatusAsync(MenuStatus.Close),
                _ => Task.CompletedTask
            };
        }

        // --- 이미지 로딩 (리스트만큼의 HttpClient 인스턴스 생성 방지) ---

        // MainImageUrl 변경 시 소스 생성기가 호출하는 partial 훅
        partial void OnMainImageUrlChanged(string? value)
        {
            // Cancels any pending load and returns the old lease first. A null or empty URL
            // therefore leaves the row with no image.
            ReleaseImage();
            if (_disposed || string.IsNullOrEmpty(value)) return;
            // _imageLoad is set before the load starts so LoadImageAsync can tell whether it has
            // been replaced.
            var cts = _imageLoad = new CancellationTokenSource();
            _ = LoadImageAsync(value, cts);
        }

        private async Task LoadImageAsync(string url, CancellationTokenSource cts)
        {
            LeasedResourceCache<Bitmap>.Lease? lease = null;
            try
            {
                lease = await ImageCache.AcquireAsync(url, cts.Token);
                // Keep the lease only if this row is still alive and this is still the newest
                // load. Otherwise the finally block returns it to the cache.
                if (_disposed || _imageLoad != cts) return;
                _imageLease = lease;
                ImageSource = lease?.Value;
                // Ownership has passed to _imageLease, so clearing the local stops finally from
                // disposing the lease the row is showing.
                lease = null;
            }
            catch (OperationCanceledException)
            {
                // 교체 또는 폐기 — 보이던 메뉴라면 바뀐 url의 신호가 곧 뒤따르므로 폴백 없이 조용히 종료
            }
            finally
            {
                lease?.Dispose();
                // A newer load may already own _imageLoad. Clear it only if it is still this one.
                if (_imageLoad == cts) _imageLoad = null;
                cts.Dispose();
            }
        }

        private void ReleaseImage()
        {
            _imageLoad?.Cancel();
            _imageLoad = null;
            ImageSource = null;
            _imageLease?.Dispose();
            _imageLease = null;
        }

        // 행이 사라지면 받았던 인스턴스가 즉시 풀로 돌아감 — ItemsSource를 다시 채우는
        // 비우기(새로고침)도 Rows.Clear()로 이 경로를 탄다.
        public void Dispose()
        {
            // Set before releasing so a load that finishes afterwards drops its lease and no new
            // load can start.
            _disposed = true;
            ReleaseImage();
        }

        public MenuItemViewModel(
            Menu menu,
            IMenuApiService api,
            Action<MenuStatus>? onSuccess = null,
            Action? onError = null)
        {
            _api = api;
            _onSuccess = onSuccess;
            _onError = onError;
            UpdateFrom(menu);
        }

        // 풀 새로고침 시 같은 Id의 VM을 그대로 유지하면서 속성만 교체
        // DataGrid가 VM을 재생성하지 않고 바운드된 UI를 유지함 — 후면 폴링 깜빡임과 미세하게 스크롤 위치 변경을 방지
        public void UpdateFrom(Menu m)
        {
            Id = m.Id;
            Name = m.Name;
            Price = m.Price;
            // The generated setter skips unchanged values, so a refresh with the same URL keeps
            // the current image without reloading.
            MainImageUrl = m.MainImageUrl;
            Status = m.Status;
            Discount = m.Discount;
        }

        /// <summary>
        /// 서버에 상태 변경 요청 후 결과에 따라 로컬 Status와 부모 ViewModel에 통지
        /// </summary>
        public async Task ApplyStatusAsync(MenuStatus newStatus)
        {
            // A second request while one is in flight is dropped, not queued. So is a request to
            // the current status.
            if (IsUpdating || Status == newStatus) return;

            IsUpdating = true;
            // Captured before the optimistic change so a failure can restore it.
            var prev = Status;
            // 낙관적 업데이트 — UI 반영을 먼저 하여 응답성 확보
            Status = newStatus;

            try
            {
                await _api.UpdateMenuStatusAsync(Id, newStatus);
                // 성공 시에만 _default 갱신 통지 → 행 위치(Tags) 재배치
                _onSuccess?.Invoke(newStatus);
            }
            catch (Exception ex)
            {
                // 실패/타임아웃 → Status 복구 후 DataGridViewModel에도 롤백하여 _default 원본으로 회복
                Status = prev;
                // Status is restored before the parent is told, so both roll back to the same
                // value.
                _onError?.Invoke();
                AppLogger.Error("MenuManagement", $"UpdateStatus({Id}) failed: {ex.Message}");
            }
            finally
            {
                IsUpdating = false;
            }
        }
    }
}
