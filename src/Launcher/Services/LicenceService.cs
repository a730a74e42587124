/*
 * Adapts the core's transport, JSON and clock interfaces to HttpClient, System.Text.Json and the
 * system clock. It also holds the offline access rules: whether a subscription grants access, and
 * how long an offline grant lasts, which is at most 30 days and no later than a parseable trial
 * end.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WeldaRel.Core;

namespace WeldaRel.Launcher.Services;

internal sealed class MachineLicenceTransport : IApiTransport
{
    private readonly HttpClient _http;
    public MachineLicenceTransport(HttpClient http) => _http = http;

    /// <summary>
    /// Sends the body as UTF-8 JSON, or an empty string when it is null. It returns the status code
    /// and body as received, so a non-success status reaches the caller as a response instead of an
    /// exception.
    /// </summary>
    public async Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(new HttpMethod(request.Method), request.Url)
        {
            Content = new StringContent(request.Body ?? "", Encoding.UTF8, "application/json")
        };
        using var response = await _http.SendAsync(message, cancellationToken);
        return new ApiResponse
        {
            StatusCode = (int)response.StatusCode,
            Body = await response.Content.ReadAsStringAsync(cancellationToken)
        };
    }
}

internal sealed class MachineLicenceJson : IJsonSerializer
{
    /// <summary>
    /// IncludeFields makes public fields serialize alongside properties.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { IncludeFields = true };

    public string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);
    public T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}

internal sealed class MachineLicenceClock : IClock
{
    public DateTime UtcNow => DateTime.UtcNow;
}

public static class OfflineAccessPolicy
{
    public const int GraceDays = 30;

    /// <summary>
    /// A null subscription yields false. Any one flag is enough, and so is a status of active or
    /// steam in any letter case.
    /// </summary>
    public static bool CanGrantAccess(ProductSubscription subscription)
    {
        if (subscription == null) return false;
        return subscription.canAccess
            || subscription.isActive
            || subscription.isTrialActive
            || string.Equals(subscription.status, "active", StringComparison.OrdinalIgnoreCase)
            || string.Equals(subscription.status, "steam", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: a trial status whose trialEndsAt is ten days out returns that date in UTC. An
    /// unparsable date, or any other status, keeps now plus 30 days. A date string without a zone
    /// is treated as local time by ToUniversalTime.
    /// </summary>
    public static DateTime CalculateExpiry(ProductSubscription subscription, DateTime nowUtc)
    {
        var expiresAt = nowUtc.AddDays(GraceDays);
        if (string.Equals(subscription.status, "trial", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(subscription.trialEndsAt)
            && DateTime.TryParse(subscription.trialEndsAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var trialEndsAt))
        {
            var utc = trialEndsAt.ToUniversalTime();
            if (utc < expiresAt) expiresAt = utc;
        }
        return expiresAt;
    }

    public static bool IsValid(DateTime expiresAt, DateTime nowUtc) => expiresAt.ToUniversalTime() > nowUtc;

    /// <summary>
    /// Rounds partial days up: 2.5 days left gives 3, one minute left gives 1, and an expired date
    /// gives 0.
    /// </summary>
    public static int DaysRemaining(DateTime expiresAt, DateTime nowUtc)
        => IsValid(expiresAt, nowUtc) ? Math.Max(1, (int)Math.Ceiling((expiresAt.ToUniversalTime() - nowUtc).TotalDays)) : 0;
}
