/*
 * Holds display rows for account screens: a user with its role's code and both names copied in,
 * and a bare role.
 */
namespace IxneMex.Application.Security;

using System;

public sealed record UserRow(
	int		Id,
	string	UserName,
	string	FullName,
	int		RoleId,
	string	RoleCode,
	string	RoleNameAr,
	string	RoleNameEn,
	bool	IsActive,
	DateTime? LastLoginUtc,
	bool	IsLocked,
	string?	PreferredLanguage);

public sealed record RoleRow(int Id, string Code, string NameAr, string NameEn);
