namespace IxneMex.Application.Security;

/// <summary>Who approved a restricted action, and how ("password" or "card").</summary>
public sealed record Approver(int UserId, string UserName, string FullName, string Method);
