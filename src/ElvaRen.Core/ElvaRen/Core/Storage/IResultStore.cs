/*
 * Storage for check results: it saves each result, reads the latest results or one check's history
 * in a UTC range, and trims rows older than a cutoff.
 */
using ElvaRen.Core.Checks;

namespace ElvaRen.Core.Storage;

public interface IResultStore
{
    Task InitializeAsync(CancellationToken ct);
    Task SaveAsync(CheckResult result, CancellationToken ct);
    Task<IReadOnlyList<CheckResult>> GetLatestAsync(CancellationToken ct);
    Task<IReadOnlyList<CheckResult>> GetHistoryAsync(string checkName, DateTimeOffset fromUtc, DateTimeOffset toUtc, CancellationToken ct);

    /// <summary>Deletes result rows older than the given cutoff.</summary>
    Task<HistoryTrim> TrimAsync(DateTimeOffset olderThanUtc, CancellationToken ct);
}
