namespace IxneMex.Application.Abstractions;

/// <summary>
/// A context is built for the moment the query is run — not when the screen is opened.
/// </summary>
public interface IAppDbContextFactory
{
    /// <summary>One boundary for one task. It must always end with the <c>using</c>.</summary>
    IAppDbContext Create();
}
