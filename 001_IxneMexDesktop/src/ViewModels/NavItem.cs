/*
 * Sidebar menu entry with a fixed key, icon, brush, phase and callbacks, plus a title and phase
 * label worked out from the current language and a selection flag that raises change
 * notifications.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Tek bir sidebar menü öğesi.</summary>
public sealed partial class NavItem : ObservableObject
{
    public NavItem(string key, string icon, string colorKey, int? phase, Func<ViewModelBase> open,
        Action? launch = null)
    {
        Key = key;
        Icon = icon;
        // The brush is looked up once in the application resources, so a colour key that isn't
        // found makes FindResource throw while the entry is being built.
        Color = (Brush)System.Windows.Application.Current.FindResource(colorKey);
        Phase = phase;
        Open = open;
        Launch = launch;
    }

    /// <summary>Loc anahtarı: "nav.{key}".</summary>
    public string Key { get; }
    public string Icon { get; }
    public Brush Color { get; }
    public int? Phase { get; }
    public Func<ViewModelBase> Open { get; }
    public Action? Launch { get; }

    public string Title => Loc.T("nav." + Key);
    public string? PhaseText => Phase is int p ? Loc.F("common.phase", p) : null;
    public bool IsAvailable => Open is not null || Launch is not null;

    [ObservableProperty] private bool _isSelected;

    /// <summary>
    /// Title and PhaseText are computed on every read rather than stored, so after a language
    /// switch this call is what makes bindings read them again.
    /// </summary>
    public void Relocalize()
    {
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(PhaseText));
    }
}
