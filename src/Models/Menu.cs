/*
 * Plain holder for one menu item: Status starts as Open, and Discount stays null unless set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace welretec.Models;

public class Menu
{
    public string Id { get; set; } = "";
    
    public string Name { get; set; } = "";
    
    public int Price { get; set; }
    
    public string? MainImageUrl { get; set; }
    
    public MenuStatus Status { get; set; } = MenuStatus.Open;
    
    public MenuDiscount? Discount { get; set; }
}
