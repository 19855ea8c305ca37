namespace IxneMex.Application.Purchasing;

/// <summary>A line of the supplier's account: either a received invoice or a payment.</summary>
public enum StatementKind { Purchase, Payment }
