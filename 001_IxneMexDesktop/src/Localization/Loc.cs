/*
 * The program's two languages. Each string table ships inside the desktop as an embedded JSON
 * object (key → text); Apply switches the table the static T and F read from and tells bound
 * views through PropertyChanged ("Item[]" refreshes every {Binding [key]}) and LanguageChanged.
 */
using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Windows;

namespace IxneMex.Desktop.Localization;

public sealed class Loc : INotifyPropertyChanged
{
    private static readonly Dictionary<string, string> Ar = Load("ar"), En = Load("en");

    public static Loc Instance { get; } = new();

    private Dictionary<string, string> _table = Ar;

    /// <summary>"ar" or "en".</summary>
    public string Language { get; private set; } = "ar";
    public bool IsArabic => Language == "ar";
    public FlowDirection FlowDirection => IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    public string this[string key] => T(key);

    public event EventHandler? LanguageChanged;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>"en" gives English; any other code gives Arabic.</summary>
    public void Apply(string lang)
    {
        Language = lang == "en" ? "en" : "ar";
        _table = IsArabic ? Ar : En;
        foreach (var name in new[] { "Item[]", nameof(FlowDirection), nameof(IsArabic), nameof(Language) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Switches to the other language and returns its code.</summary>
    public string Toggle()
    {
        Apply(IsArabic ? "en" : "ar");
        return Language;
    }

    /// <summary>The text for a key; an unknown key shows as "[key]".</summary>
    public static string T(string? key) =>
        key is not null && Instance._table.TryGetValue(key, out var text) ? text : $"[{key}]";

    public static string F(string key, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, T(key), args);

    private static Dictionary<string, string> Load(string lang)
    {
        using var s = typeof(Loc).Assembly.GetManifestResourceStream($"IxneMex.Desktop.Localization.{lang}.json");
        return s is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new();
    }
}
