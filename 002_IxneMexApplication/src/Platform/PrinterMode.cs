namespace IxneMex.Application.Platform;

/// <summary>How the receipt is printed.</summary>
public enum PrinterMode { None, EscPos, Windows }
