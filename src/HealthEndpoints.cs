/*
 * Registers two GET probes. /health answers 200 with a fixed status and version and touches no
 * dependency. /health/ready counts as ready only when the repository call that loads all active
 * streams succeeds, so a failing store turns readiness off.
 */
using LorvivioStreams.Core.Database;
using LorvivioStreams.Core.Services;

namespace Lorvivio.Streams.Service.Endpoints;

public static class HealthEndpoints
{
    public static void MapHealthEndpoints(this WebApplication app)
    {
        app.MapGet("/health", GetHealth);
        app.MapGet("/health/ready", GetReadinessAsync);
    }

    private static IResult GetHealth()
    {
        return Results.Ok(new
        {
            status = "healthy",
            timestamp = DateTime.UtcNow,
            version = "1.0.0"
        });
    }

    private static async Task<IResult> GetReadinessAsync(
        StreamManager streamManager,
        IStreamRepository repository)
    {
        try
        {
            // Check database connection
            await repository.GetAllActiveStreamsAsync();
            
            return Results.Ok(new
            {
                status = "ready",
                timestamp = DateTime.UtcNow
            });
        }
        catch
        {
            // Any exception from the repository call ends up here, not only connection failures,
            // and the 503 carries no body.
            return Results.StatusCode(503);
        }
    }
}
