/*
 * Holds a fixed serial number with a bindable checked flag that notifies on change.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace IxneMex.Desktop.ViewModels
{
    public sealed partial class SerialPick : ObservableObject
    {
        public string Serial { get; init; } = "";
        [ObservableProperty] private bool _isChecked;
    }
}
