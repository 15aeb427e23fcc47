/*
 * Pairs a discount method with its numeric value for a menu.
 */
namespace welretec.Models;

public class MenuDiscount
{
    public DiscountMethod DiscountMethod { get; set; }
    public double DiscountValue { get; set; }
}
