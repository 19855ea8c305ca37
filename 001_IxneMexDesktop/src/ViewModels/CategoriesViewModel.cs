/*
 * Lists categories as a flat, depth-indented list and drives one form for creating or editing a
 * category. Selecting a row fills the form. New clears it with a suggested colour and sort order.
 * Save sends it to the catalog service, then reloads and reselects the saved row. Parent choices
 * come from the loaded Items.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// Name is the name in the current language, and Indented is that name prefixed by depth for
/// display.
/// </summary>
public sealed record CategoryItem(CategoryRow Row, string Name, string Indented);

public sealed partial class CategoriesViewModel : ViewModelBase
{
    private readonly CatalogService _catalog;

    public IReadOnlyList<string> Palette { get; } =
        [ "#1F4FA8", "#0E8A5F", "#F2A900", "#C62828", "#E07B00",
          "#7A1F5C", "#00838F", "#2E8B3A", "#5E35B1", "#6D4C41" ];

    public ObservableCollection<CategoryItem> Items { get; } = new();
    public ObservableCollection<Choice> ParentChoices { get; } = new();

    [ObservableProperty] private CategoryItem? _selected;
    [ObservableProperty] private bool _isEditing;
    [ObservableProperty] private string _formTitle = "";
    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _parentId = "";
    [ObservableProperty] private string _color = "#1F4FA8";
    [ObservableProperty] private string _sortOrder = "0";
    [ObservableProperty] private bool _isActive = true;
    /// <summary>
    /// Null means the form creates a new category; otherwise it holds the id sent with the save.
    /// </summary>
    private int? _editingId;

    public CategoriesViewModel(CatalogService catalog) { _catalog = catalog; RunAsync(LoadAsync); }

    private async Task LoadAsync()
    {
        // The list is rebuilt with new records, so the selection is found again by id rather than
        // by instance.
        var keep = Selected?.Row.Id;
        Items.Clear();
        foreach (CategoryRow c in await _catalog.CategoriesAsync(true))
        {
            var own = Loc.Instance.IsArabic ? (c.NameAr.Length > 0 ? c.NameAr : c.NameEn)
                                            : (c.NameEn.Length > 0 ? c.NameEn : c.NameAr);
            // A depth of 2 gives 12 spaces, then the arrow and the name; depth 0 gets no arrow.
            Items.Add(new CategoryItem(c, own, new string(' ', c.Depth * 6) + (c.Depth > 0 ? "↳ " : "") + own));
        }
        if (keep is not null) Selected = Items.FirstOrDefault(i => i.Row.Id == keep);
    }

    private void FillParents(int? exceptId)
    {
        ParentChoices.Clear();
        ParentChoices.Add(new Choice("", Loc.T("cat.noParent")));
        // The category is left out so it can't be its own parent; a null id keeps every row.
        foreach (CategoryItem it in Items.Where(i => i.Row.Id != exceptId))
            ParentChoices.Add(new Choice(it.Row.Id.ToString(), it.Indented));
    }

    partial void OnSelectedChanged(CategoryItem? value)
    {
        // New sets Selected to null, which must not overwrite the form it is filling.
        if (value is null) return;
        CategoryRow c = value.Row;
        _editingId = c.Id;
        FillParents(c.Id);
        FormTitle = Loc.T("cat.edit");
        NameAr = c.NameAr; NameEn = c.NameEn;
        ParentId = c.ParentId?.ToString() ?? "";
        Color = c.Color; SortOrder = c.SortOrder.ToString();
        IsActive = c.IsActive; IsEditing = true;
        Error = Info = null;
    }

    [RelayCommand]
    private void New()
    {
        Selected = null;
        _editingId = null;
        FillParents(null);
        FormTitle = Loc.T("cat.new");
        NameAr = NameEn = ""; ParentId = "";
        // The colour cycles by count: with 12 categories and 10 colours, index 2 (the third
        // colour) is suggested.
        Color = Palette[Items.Count % Palette.Count];
        SortOrder = (Items.Count + 1).ToString();
        IsActive = true; IsEditing = true;
        Info = null; Error = null;
    }

    [RelayCommand]
    private void PickColor(string? color) => Color = color!;

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Sort text that isn't a number falls back to 0, and a parent id that isn't a number saves
        // with no parent.
        if (!int.TryParse(SortOrder, out int sort)) sort = 0;
        var r = await _catalog.SaveCategoryAsync(new CategoryInput(_editingId,
            int.TryParse(ParentId, out int p) ? p : null, NameAr, NameEn, Color, sort, IsActive));
        if (!r.Ok) { Error = Loc.T(r.ErrorKey); return; }
        // The returned id is kept so that saving again updates this category instead of creating
        // another.
        _editingId = r.Value;
        await LoadAsync();
        Selected = Items.FirstOrDefault(i => i.Row.Id == r.Value);
        Info = Loc.T("common.saved");
    });
}
