/*
 * Code-behind for an Avalonia user control that only loads its layout.
 */
using Avalonia.Controls;

namespace welretec.Views.Discount;

public partial class StoreDiscountView : UserControl
{
    public StoreDiscountView()
    {
        InitializeComponent();
    }
}
