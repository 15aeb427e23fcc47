/*
 * Wraps a DisplayCategory for a selectable list: Id, Name and DisplayOrder are copied once in the
 * constructor, and only IsSelected raises change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using welretec.Models;

namespace welretec.ViewModels.MenuManagement;

public partial class CategoryItemViewModel : ObservableObject
{
    public string Id { get; }
    public string Name { get; }
    public int DisplayOrder { get; }

    [ObservableProperty]
    private bool _isSelected;

    public CategoryItemViewModel(DisplayCategory c)
    {
        Id = c.Id;
        Name = c.Name;
        DisplayOrder = c.DisplayOrder;
    }
}
