/*
 * Keeps the signed-in till user and terminal code in memory, raising Changed on sign-in,
 * sign-out and a terminal change so listeners can refresh.
 */
namespace IxneMex.Application.Security;

using System;
using System.Collections.Generic;

public sealed record SignedInUser(
	int           Id,
	string        UserName,
	string        FullName,
	string        RoleCode,
	string        RoleNameAr,
	string        RoleNameEn,
	IReadOnlySet<string> Permissions,
	string?       PreferredLanguage);

public sealed class SessionContext: ISessionContext
{
	public SignedInUser? User			  { get; private set; }
	public string?		 TerminalCode	  { get; private set; }
	
	public event EventHandler? Changed;
	
	/// <summary>
	/// Returns false when nobody is signed in; the Administrator role code passes every check, and
	/// any other role needs the permission in its set.
	/// </summary>
	public bool Has(string permission)
		=> User is not null &&
		   (User.RoleCode == "Administrator" || User.Permissions.Contains(permission));
	
	public void SignIn(SignedInUser user)
	{
		User = user;
		this.Changed?.Invoke(this, EventArgs.Empty);
	}
	
	public void SignOut()
	{
		User = null;
		this.Changed?.Invoke(this, EventArgs.Empty);
	}
	
	public void SetTerminal(string? code)
	{
		TerminalCode = code;
		this.Changed?.Invoke(this, EventArgs.Empty);
	}
}
