/*
 * Plain holder for a display category's id, name, status text, menu count and ordering position.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace welretec.Models;

public class DisplayCategory
{
    public string Id { get; set; } = "";
    
    public string Name { get; set; } = "";
    
    public string Status { get; set; } = "";
    
    public int MenuCount { get; set; }
    
    public int DisplayOrder { get; set; }
}
