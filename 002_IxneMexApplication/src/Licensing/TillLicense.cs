using IxneMex.Domain.Platform;

namespace IxneMex.Application.Licensing;

/// <summary>One licence held for a till, alongside what the software makes
/// of it today.</summary>
public sealed record TillLicense(string MachineCode, LicenseData License, LicenseEvaluation Evaluation);
