namespace welretec.ViewModels.Settings;

/// <summary>
/// Defaults are 9600 baud, order form and receipt printing on with one copy each, ingredient
/// printing off and 80 mm paper. UserConfirmedPrinting starts false, so a new result has not passed
/// a test print.
/// </summary>
public class PrinterWizardResult
{
    /// <summary>
    /// Serial port name, e.g. "COM3"
    /// </summary>
    public string PortName { get; set; } = "";

    /// <summary>
    /// Serial port baud rate. 기본 9600 (주방 프린터 표준).
    /// </summary>
    public int BaudRate { get; set; } = 9600;

    /// <summary>
    /// Is 주문서 프린터 setting enabled
    /// </summary>
    public bool OrderFormEnabled { get; set; } = true;

    /// <summary>
    /// Printing count for 주문서 프린터
    /// </summary>
    public int OrderFormCount { get; set; } = 1;

    /// <summary>
    /// Is 전표 프린터 setting enabled
    /// </summary>
    public bool ReceiptEnabled { get; set; } = true;

    /// <summary>
    /// Printing count for 전표 프린터
    /// </summary>
    public int ReceiptCount { get; set; } = 1;

    /// <summary>
    /// Is 주방 재료 프린터 setting enabled
    /// </summary>
    public bool IngredientEnabled { get; set; }

    /// <summary>
    /// User pressed Test Print and confirmed paper came out. Required before Save.
    /// </summary>
    public bool UserConfirmedPrinting { get; set; }

    /// <summary>
    /// Paper width in mm (58 or 80)
    /// </summary>
    public int PaperWidthMm { get; set; } = 80;
}
