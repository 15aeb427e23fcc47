/*
 * Maps an account JSON payload through System.Text.Json attribute names. AccountInfo holds the
 * business user's id and token, the id of the selected business account, and a list of BizAccount
 * entries. Each entry gives one account's name, status, partner type, role and services, plus an
 * optional region, category and image.
 */
using System.Text.Json.Serialization;

namespace welretec.Models;

public class AccountInfo
{
    [JsonPropertyName("businessUserId")]
    public long BusinessUserId { get; set; }

    [JsonPropertyName("businessUserToken")]
    public string BusinessUserToken { get; set; } = "";
    
    /// <summary>
    /// Nothing in these classes checks that this id appears in BusinessAccountList.
    /// </summary>
    [JsonPropertyName("currentBaId")]
    public long CurrentBaId { get; set; }

    [JsonPropertyName("businessAccountList")]
    public List<BizAccount> BusinessAccountList { get; set; } = new();
}

public class BizAccount
{
    [JsonPropertyName("id")]
    public long Id { get; set; }
    
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    
    [JsonPropertyName("partnerType")]
    public string PartnerType { get; set; } = "";
    
    [JsonPropertyName("role")]
    public string Role { get; set; } = "";
    
    [JsonPropertyName("region")]
    public string? Region { get; set; }
    
    [JsonPropertyName("availableServices")]
    public List<string> AvailableServices { get; set; } = new();
    
    [JsonPropertyName("category")]
    public string? Category { get; set; }
    
    [JsonPropertyName("imageUrl")]
    public string? ImageUrl { get; set; }
}
