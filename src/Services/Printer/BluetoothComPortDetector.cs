using System;

namespace welretec.Services.Printer;

/// <summary>
/// 블루투스 링크 위의 가상 COM 포트인지를 Win32 장치 표시 이름으로 가린다
/// (예: "Standard Serial over Bluetooth link (COM5)"). <see cref="VirtualComPortDetector"/>와 같은 방식이다.
/// </summary>
public static class BluetoothComPortDetector
{
    // 장치 표시 이름에서 대소문자 없이 찾는 부분 문자열.
    private static readonly string[] Tokens =
    {
        "bluetooth",
        "블루투스", // ko-KR
    };

    /// <returns>표시 이름에 블루투스 표식이 있으면 true. null 이나 빈 이름은 항상 false.</returns>
    public static bool IsBluetooth(string? friendlyName)
    {
        if (string.IsNullOrWhiteSpace(friendlyName)) return false;

        foreach (var token in Tokens)
        {
            if (friendlyName.Contains(token, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}
