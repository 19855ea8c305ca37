/*
 * Gives view models shared Error, Info and IsBusy properties, plus two wrappers that run async
 * work and log any exception, putting a message in Error instead of letting it escape.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using IxneMex.Application.Common;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Base view model with busy/error/info plumbing.</summary>
public abstract partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private string? _error;
    [ObservableProperty]
    private string? _info;
    [ObservableProperty]
    private bool _isBusy;

    protected bool Show(Result r, string? okKey = null)
    {
        // A failure shows the error key's text, and Info is set only on success when okKey is
        // given.
        Error = r.Ok ? null : Loc.T(r.ErrorKey);
        Info = r.Ok && okKey != null ? Loc.T(okKey) : null;
        return r.Ok;
    }

    /// <summary>Runs a command with busy flag and friendly error capture.</summary>
    protected async Task RunAsync(Func<Task> work)
    {
        // A call made while another RunAsync is running returns at once without doing its work.
        if (IsBusy) return;
        IsBusy = true;
        Error = null;
        Info = null;
        try
        {
            await work();
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            Error = Loc.F("err.unexpected", ex.Message);
        }
        finally
        {
            // This runs in finally so a failing command does not leave IsBusy stuck at true.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Runs work that is not IsBusy-gated, such as fire-and-forget data loads.
    /// A failure is logged and surfaced instead of being left unobserved.
    /// </summary>
    protected async Task SafeAsync(Func<Task> work)
    {
        // Nothing is cleared first, so an earlier Error or Info stays until it is overwritten.
        try { await work(); }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            Error = Loc.F("err.unexpected", ex.Message);
        }
    }
}
