namespace IxneMex.Application.Platform;

/// <summary>How the digits from the scale are read — as a weight or as a price.</summary>
public enum ScaleMode { Weight, Price }
