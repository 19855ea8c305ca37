/*
 * Holds the editable fields of a user account, with the role given by id.
 */
namespace IxneMex.Application.Security;

public sealed record UserInput(string UserName, string FullName, int RoleId, bool IsActive, string? PreferredLanguage);
