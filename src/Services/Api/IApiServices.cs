/*
 * Declares the asynchronous contracts for the menu, notice, store and order endpoints, one
 * interface per area. Every member returns a Task, so callers await each call. Nullable results
 * such as StoreDiscount? or Order? mean a lookup can come back empty.
 */
using welretec.Models;

namespace welretec.Services.Api;

public interface IMenuApiService
{
    Task<List<DisplayCategory>> GetDisplayCategoriesAsync();
    Task<List<Menu>> GetAllMenusAsync();
    Task<List<Menu>> SearchMenusAsync(string displayCategoryId);
    Task UpdateMenuStatusAsync(string menuId, MenuStatus status);
}

public interface INoticeApiService
{
    /// <summary>
    /// page and size pick one page of notices, which comes back wrapped in a NoticePage.
    /// </summary>
    Task<NoticePage> GetNoticesAsync(int page, int size);
}

public interface IStoreApiService
{
    Task<StoreOperationInfo> GetOperationInfoAsync();
    Task<bool> ResumeOrderReceptionAsync();
    Task ToggleManualClosureAsync(bool closed);
    Task<bool> GetAutoAcceptOrdersAsync();
    Task SetAutoAcceptOrdersAsync(bool autoAccept);
    Task<StoreDiscount?> GetStoreDiscountAsync();
    Task<StoreDiscount> CreateStoreDiscountAsync(StoreDiscountRequest request);
    Task<StoreDiscount> UpdateStoreDiscountAsync(string discountId, StoreDiscountRequest request);
    Task DeleteStoreDiscountAsync(string discountId);
    /// <summary>
    /// Previews discount support before anything is saved, from the method, its value and the
    /// minimum order amount.
    /// </summary>
    Task<DiscountSupportPreview> GetDiscountSupportPreviewAsync(DiscountMethod method, double value, long minimumOrderAmount);
    Task<StoreDiscountPerformance> GetStoreDiscountPerformanceAsync();
    Task<BrandPromotionParticipation> GetBrandPromotionParticipationAsync();
    Task<string?> GetDiscountRewardRegistrationStatusAsync();
    Task UpdateDiscountRewardRegistrationStatusAsync(string status);
}

public interface IOrderApiService
{
    Task<OrderCount> GetOrderCountAsync();
    Task<List<Order>> GetOngoingOrdersAsync();
    /// <summary>
    /// from and to are plain strings, so their format is set by the implementation; sortType
    /// defaults to DESC.
    /// </summary>
    Task<List<Order>> GetFinishedOrdersAsync(string from, string to, string sortType = "DESC");
    Task AcceptOrderAsync(string orderId, int estimatedPreparationTime);
    Task CompletePreparationAsync(string orderId);
    Task CompletePickupAsync(string orderId);
    /// <summary>
    /// reason is a string here, not the CancelReason enum.
    /// </summary>
    Task CancelOrderAsync(string orderId, string reason);
    Task<Order?> GetOrderDetailAsync(string orderId);
    Task RenotifyPreparationCompleteAsync(string orderId);
    Task<CustomerPhoneNumber?> GetCustomerPhoneNumberAsync(string orderId);
}
