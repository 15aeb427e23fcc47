/*
 * Declares the shared enumerations for order progress, cancel reasons, discount origin, status
 * indicators, operation actions and owner release modes.
 */
namespace welretec.Models;

public enum OrderStatus
{
    PaymentCompleted,
    Accepted,
    PreparationCompleted,
    PickupCompleted,
    Canceled,
    /// <summary>
    /// PENDING shares PaymentCompleted's value 0, so both names compare equal.
    /// </summary>
    PENDING = PaymentCompleted
}

public enum CancelReason
{
    SoldOut,
    StoreIssue,
    TooBusy,
    RequestNotApplicable,
    CustomerContact
}

public enum DiscountCreatedBy
{
    Store,
    Brand,
    Platform
}

public enum StatusIndicator
{
    GreenDot,
    RedDot,
    Warning
}

public enum OperationStatusAction
{
    None = 0,
    PauseOperation,
    ResumeOperation,
    ResumeOrderReception,
    ShowOperationHoursGuide,
    KycCertification,
    MenuManagement
}

public enum OwnerRelease
{
    Direct,
    NotAllowed,
    RequiresPosOnline
}
