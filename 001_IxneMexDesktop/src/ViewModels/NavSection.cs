/*
 * Sidebar section made of a localized heading and a fixed list of entries; Title looks up TitleKey
 * on every read and raises no change notification.
 */
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Sidebar bölüm başlığı + öğeleri.</summary>
public sealed class NavSection
{
    public NavSection(string titleKey, IReadOnlyList<NavItem> items)
    {
        TitleKey = titleKey;
        Items = items;
    }

    public string TitleKey { get; }
    public string Title => Loc.T(TitleKey);
    public IReadOnlyList<NavItem> Items { get; }
}
