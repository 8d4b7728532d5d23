/*
 * Holds retry limits and exponential backoff settings for reconnecting, with three preset
 * configurations; DelayFor turns an attempt number into a capped wait.
 */
namespace Rensadex.Contracts.Devices;

public sealed record ReconnectPolicy
{
    public int MaxAttempts { get; init; } = 5;
    public TimeSpan InitialDelay { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan MaxDelay { get; init; } = TimeSpan.FromMinutes(2);
    public double BackoffMultiplier { get; init; } = 2.0;
    public bool ResetOnSuccess { get; init; } = true;

    public static ReconnectPolicy Default => new();
    public static ReconnectPolicy Aggressive => new()
    {
        MaxAttempts = 10,
        InitialDelay = TimeSpan.FromSeconds(2),
        MaxDelay = TimeSpan.FromSeconds(30)
    };
    public static ReconnectPolicy Conservative => new()
    {
        MaxAttempts = 3,
        InitialDelay = TimeSpan.FromSeconds(30),
        MaxDelay = TimeSpan.FromMinutes(10)
    };

    public TimeSpan DelayFor(int attempt)
    {
        // Attempt 1 yields InitialDelay itself; with defaults, attempt 3 is 5 s × 2² = 20 s, while
        // attempt 6 would be 160 s but is capped at the 2-minute MaxDelay.
        var raw = InitialDelay.TotalMilliseconds * Math.Pow(BackoffMultiplier, attempt - 1);
        return TimeSpan.FromMilliseconds(Math.Min(raw, MaxDelay.TotalMilliseconds));
    }
}
