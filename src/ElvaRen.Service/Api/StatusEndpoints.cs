/*
 * Registers the agent's HTTP endpoints: a health probe, pairing, check configuration, current
 * check results and per-check history. Handlers get their services by injection: PairingService
 * for pairing, CheckRunner for configured checks and in-memory results, and IResultStore for
 * stored results. The status endpoint merges runner and store results and prefers the runner's.
 */
using CyteVel.Common;
using ElvaRen.Core;
using ElvaRen.Core.Storage;
using ElvaRen.Service.Scheduling;

namespace ElvaRen.Service.Api;

public static class StatusEndpoints
{
    public static void MapStatusEndpoints(this WebApplication app)
    {
        // Übersicht: aktueller Host
        app.MapGet("/health", (PairingService pairing) => Results.Ok(new
        {
            status = "Healthy",
            product = AgentProduct.ProductName,
            version = AppVersion.Running,
            machine = Environment.MachineName,
            pairing = true,
            paired = pairing.IsPaired,
            utc = DateTimeOffset.UtcNow
        }));

        // Pairing: der Agent schickt seinen API-Key im Header mit.
        app.MapPost("/api/pair", async (HttpContext context, PairingService pairing) =>
        {
            PairRequest? request = null;
            // The body is read only for a JSON content type; otherwise no code is passed on.
            if (context.Request.HasJsonContentType())
            {
                // A malformed body just leaves request null, so pairing still proceeds with the
                // header key alone.
                try
                {
                    request = await context.Request.ReadFromJsonAsync<PairRequest>();
                }
                catch (System.Text.Json.JsonException)
                {
                    // Leerer oder kaputter Body, nicht fatal
                }
            }
            var apiKey = context.Request.Headers["X-Api-Key"].ToString();
            // A missing or empty X-Api-Key header is passed as null, not as an empty string.
            return await pairing.PairAsync(
                context.Connection.RemoteIpAddress,
                string.IsNullOrEmpty(apiKey) ? null : apiKey,
                request?.Code);
        });

        // Intervals are reported in seconds, so a 5-minute interval shows as 300.
        app.MapGet("/api/info", (CheckRunner runner) => Results.Ok(new
        {
            machine = Environment.MachineName,
            product = AgentProduct.ProductName,
            version = AppVersion.Running,
            checks = runner.Checks.Select(c => new
            {
                c.Name,
                c.Type,
                intervalSeconds = c.Interval.TotalSeconds
            })
        }));

        app.MapGet("/api/status", async (CheckRunner runner, IResultStore store, CancellationToken ct) =>
        {
            // Aktuelle Ergebnisse aus dem Runner, beschraenkt auf die konfigurierten Checks.
            var configured = runner.Checks.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Results for checks that are no longer configured are dropped, and names match
            // case-insensitively.
            var latest = runner.Latest
                .Where(r => configured.Contains(r.CheckName))
                .ToDictionary(r => r.CheckName, r => r, StringComparer.OrdinalIgnoreCase);

            // Liefert der Runner nicht alle Checks, wird der Rest aus der Datenbank ergaenzt
            if (latest.Count < configured.Count)
            {
                // TryAdd keeps a runner result over a stored one, so with three checks and two
                // runner results only the third comes from the store.
                foreach (var dbResult in await store.GetLatestAsync(ct))
                    if (configured.Contains(dbResult.CheckName))
                        latest.TryAdd(dbResult.CheckName, dbResult);
            }

            // Ordinal sorting puts uppercase names before lowercase ones.
            return Results.Ok(latest.Values.OrderBy(r => r.CheckName, StringComparer.Ordinal));
        });

        app.MapGet("/api/checks/{name}/history", async (string name, DateTimeOffset? from, DateTimeOffset? to, IResultStore store, CancellationToken ct) =>
        {
            // With neither bound given, the window is the last 24 hours; with only from given, it
            // ends now.
            var f = from ?? DateTimeOffset.UtcNow.AddHours(-24);
            var t = to ?? DateTimeOffset.UtcNow;
            var results = await store.GetHistoryAsync(name, f, t, ct);
            return Results.Ok(results);
        });
    }
}
