/*
 * Success-or-failure results that carry an error key, plus a clock that reads the system UTC time.
 */
namespace IxneMex.Application.Common;

public sealed record Result(bool Ok, string? ErrorKey = null)
{
    public static readonly Result Success = new(true);

    public static Result Fail(string errorKey) => new(false, errorKey);
}

public sealed record Result<T>(bool Ok, T? Value, string? ErrorKey = null)
{
    public static Result<T> Success(T value) => new(true, value);

    /// <summary>
    /// A failed result holds the default of T, so Value is meaningful only when Ok is true.
    /// </summary>
    public static Result<T> Fail(string errorKey) => new(false, default, errorKey);
}

public sealed class SystemClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}
