/*
 * Lets callers read the current UTC time from an injected source.
 */
namespace IxneMex.Application.Common;

/// <summary>The source of the current time.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
}
