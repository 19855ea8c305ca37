/*
 * Holds the signed-in user and this machine's terminal code for the application. Has answers
 * permission checks; SignIn, SignOut and SetTerminal change that state, and Changed is raised on
 * each such change.
 */
namespace IxneMex.Application.Security;

/// <summary>
/// Who is behind the program now. Authorization is decided through this,
/// not through the screen.
/// </summary>
public interface ISessionContext
{
    SignedInUser? User { get; }

    /// <summary>This machine's code, as the register knows it.</summary>
    string? TerminalCode { get; }

    bool Has(string permission);
    void SignIn(SignedInUser user);
    void SignOut();

    /// <summary>Tells the context which register this machine is.</summary>
    void SetTerminal(string? code);

    /// <summary>Raised whenever the signed-in user or the terminal changes.</summary>
    event EventHandler? Changed;
}
