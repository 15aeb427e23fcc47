/*
 * Stores printer configuration as JSON under the camelCase names given in each attribute.
 * Initializer defaults such as usb, 9600 baud, 80 mm paper and one copy each of order form and
 * receipt remain whenever a property is absent from the JSON being read.
 */
using System.Text.Json.Serialization;

namespace welretec.Models;

/// <summary>
/// 프린터 설정.
/// </summary>
public class PrinterSettings
{
    [JsonPropertyName("type")] public string Type { get; set; } = "usb";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("baudRate")] public int BaudRate { get; set; } = 9600;
    [JsonPropertyName("paperWidthMm")] public int PaperWidthMm { get; set; } = 80;
    [JsonPropertyName("activeOrderFormPrint")] public bool ActiveOrderFormPrint { get; set; } = true;
    [JsonPropertyName("countOrderFormPrint")] public int CountOrderFormPrint { get; set; } = 1;
    [JsonPropertyName("activeReceiptPrint")] public bool ActiveReceiptPrint { get; set; } = true;
    [JsonPropertyName("countReceiptPrint")] public int CountReceiptPrint { get; set; } = 1;
    [JsonPropertyName("activeIngredientPrint")] public bool ActiveIngredientPrint { get; set; }

    /// <summary>true면 새 주문 수신 시 자동 출력</summary>
    [JsonPropertyName("autoPrintOnNewOrder")] public bool AutoPrintOnNewOrder { get; set; }

    /// <summary>사용자가 출력 안내를 확인했는지 여부.</summary>
    [JsonPropertyName("userConfirmedPrinting")] public bool UserConfirmedPrinting { get; set; }

    /// <summary>구버전 호환용 레거시 필드.</summary>
    [JsonPropertyName("isBluetooth")] public bool IsBluetooth { get; set; }

    /// <summary>
    /// Every property is a string, bool or int, so the member-wise copy can be edited without
    /// touching the original.
    /// </summary>
    public PrinterSettings Clone() => (PrinterSettings)MemberwiseClone();
}
