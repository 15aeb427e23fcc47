/*
 * Declares the menu status and discount method enums and the string conversions used against the
 * server API. Parsing never throws: unknown status strings become Open, and unknown method strings
 * become Fixed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace welretec.Models;

public enum MenuStatus
{
    Open,
    SoldOut,
    Close,
    Available = Open
}

/// <summary>
/// Rate is 0, so default(DiscountMethod) is Rate; Amount and Flat share Fixed's value and cannot be
/// told apart at run time.
/// </summary>
public enum DiscountMethod
{
    Fixed = 1,
    Rate = 0,
    Amount = Fixed,
    Flat = Fixed
}

public static class MenuStatusExtensions
{
    public static string ToApiString(this MenuStatus status) => status switch
    {
        MenuStatus.Open => "OPEN",
        MenuStatus.SoldOut => "SOLD_OUT",
        MenuStatus.Close => "CLOSE",
        _ => "OPEN"
    };

    public static MenuStatus ParseMenuStatus(this string s) => s switch
    {
        "OPEN" => MenuStatus.Open,
        "SOLD_OUT" => MenuStatus.SoldOut,
        "CLOSE" => MenuStatus.Close,
        _ => MenuStatus.Open
    };

    /// <summary>
    /// Only "RATE" is special, so "AMOUNT", "" and any other text all parse to Fixed.
    /// </summary>
    public static DiscountMethod ParseDiscountMethod(this string s) => s switch
    {
        "RATE" => DiscountMethod.Rate,
        _ => DiscountMethod.Fixed
    };
}
