using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http.Resilience;
using Refit;

namespace belvaTo.Shared.Infrastructure.Http;

/// <summary>
/// The JSON and Refit settings every API client uses: web casing, enums as names, and a server
/// that can't be reached surfacing as the HttpRequestException (or cancellation) the callers catch.
/// </summary>
public static class RefitDefaults
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static readonly RefitSettings Settings = new(new SystemTextJsonContentSerializer(Json))
    {
        TransportExceptionFactory = (_, ex, _) => ex,
    };

    /// <summary>
    /// Retries idempotent calls that failed for a passing reason and bounds how long one call may
    /// take; a sale or payment is never sent twice.
    /// </summary>
    public static IHttpClientBuilder AddIndexResilience(this IHttpClientBuilder builder)
    {
        builder.AddStandardResilienceHandler(o =>
        {
            o.Retry.MaxRetryAttempts = 2;
            o.Retry.DisableForUnsafeHttpMethods();
            o.AttemptTimeout.Timeout = TimeSpan.FromSeconds(60);
            o.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(120);
            o.TotalRequestTimeout.Timeout = TimeSpan.FromSeconds(170);
        });
        return builder;
    }
}
