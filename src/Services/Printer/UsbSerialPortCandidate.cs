using System;

namespace welretec.Services.Printer;

/// <summary>
/// Identifies COM ports that are likely USB-Serial bridges feeding a
/// printer, based on the Windows friendly name the driver reports.
///
/// Keep this list conservative.
/// </summary>
public static class UsbSerialPortCandidate
{
    // Substrings matched case-insensitively against the Win32 friendly-name the
    // COM port provider reported (e.g. "Silicon Labs CP210x USB to UART Bridge
    // (COM3)").
    private static readonly string[] Tokens =
    {
        "CP210",                  // Silicon Labs CP2102/CP2104/CP2105/CP210x
        "CP2102",                 // belt-and-suspenders for older drivers
        "CP2104",
        "Silicon Labs",           // Silicon Labs brand string used in the name
        "FTDI",                   // FTDI FT232 / FT2232H / FT4232H
        "FT232",                  // explicit FT232R/FT232H variants
        "CH340",                  // WCH CH340/CH341/CH342/CH343
        "CH341",
        "Prolific",               // Prolific PL2303
        "PL2303",
        "USB Serial",             // Microsoft's generic usbser-driven COM entry
        "USB-Serial",
        "USB to UART",            // common vendor phrasing on bridge dongles
        "USB-to-UART",
    };

    /// <returns>True when the friendly name looks like a USB-Serial bridge
    /// that could be feeding a thermal printer. A null/empty name always
    /// returns false.</returns>
    public static bool IsCandidate(string? friendlyName)
    {
        // Whitespace-only names also return false, and this check keeps Contains from running on
        // null.
        if (string.IsNullOrWhiteSpace(friendlyName)) return false;

        foreach (var token in Tokens)
        {
            // This is a substring match, so "CP210" accepts any name containing it, such as
            // "CP2102 USB to UART". Any single hit returns true, and token order never changes the
            // result.
            if (friendlyName.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }
}
