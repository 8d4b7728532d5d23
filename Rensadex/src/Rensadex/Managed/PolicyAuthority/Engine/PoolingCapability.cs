namespace Rensadex.Managed.PolicyAuthority.Engine;

/// <summary>How many pooled connections a consumer may hold.</summary>
public sealed record PoolingCapability(int MaxPoolSize)
{
    public static PoolingCapability Create(int maxPoolSize) =>
        maxPoolSize <= 0 ? throw new ArgumentOutOfRangeException(nameof(maxPoolSize), "The pool size must be positive.") : new(maxPoolSize);
}
