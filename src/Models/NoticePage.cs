/*
 * Holds a list of notice items alongside a separately set total count.
 */
namespace welretec.Models;

public class NoticePage
{
    public List<NoticeItem> Items { get; } = new();
    public int TotalCount { get; set; }
}
