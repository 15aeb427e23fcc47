using System.Text.RegularExpressions;

namespace welretec.Models;

/// <summary>
/// 예약자 전화번호(고객 전화번호).
/// </summary>
public class CustomerPhoneNumber
{
    public string PhoneNumber { get; set; } = "";

    public bool IsSafeNumber { get; set; }

    /// <summary>
    /// 숫자만 추출한 뒤 10/11/12자리면 하이픈으로 자리별 분리하고, 그 외 길이는 원본 문자열을 그대로 반환한다.
    /// </summary>
    public static string Format(string phoneNumber)
    {
        if (string.IsNullOrEmpty(phoneNumber))
            return "";

        var numbers = Regex.Replace(phoneNumber, @"\D", "");

        return numbers.Length switch
        {
            10 => $"{numbers.Substring(0, 3)}-{numbers.Substring(3, 3)}-{numbers.Substring(6)}",
            11 => $"{numbers.Substring(0, 3)}-{numbers.Substring(3, 4)}-{numbers.Substring(7)}",
            12 => $"{numbers.Substring(0, 4)}-{numbers.Substring(4, 4)}-{numbers.Substring(8)}",
            _ => phoneNumber
        };
    }
}
