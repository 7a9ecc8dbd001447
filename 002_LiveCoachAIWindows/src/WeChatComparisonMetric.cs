/*
 * Defines two immutable value records: one holds a set of metric readings, the other the state of
 * a refresh attempt. Both are built once through their constructors and can afterwards only be
 * copied with changes through `with`, since every property is init-only. Equality and hashing come
 * from the record rules, so two instances with equal property values compare equal.
 */
namespace LiveCoachAI.Windows;

/// <summary>
/// Declared as a plain record with a hand-written constructor and Deconstruct rather than a
/// positional one, so adding a member means editing the parameter list, the assignments, the
/// property and the Deconstruct together.
/// </summary>
internal sealed record WeChatComparisonMetric
{
    /// <summary>
    /// Copies each argument unchanged into the same-named property, with no parsing or checks. The
    /// raw string and the nullable number for a value are set independently, so nothing keeps them
    /// in agreement.
    /// </summary>
    public WeChatComparisonMetric(
        int? WindowMinutes,
        string LastWindowValueRaw,
        string PreviousWindowValueRaw,
        string TotalValueRaw,
        double? LastWindowValueFloat,
        double? TotalValueFloat,
        int? LastWindowPercentile,
        int? TotalPercentile,
        int? PeerLastWindowPercentile,
        int? PeerTotalPercentile,
        int? EcLastWindowPercentile,
        int? EcTotalPercentile)
    {
        this.WindowMinutes = WindowMinutes;
        this.LastWindowValueRaw = LastWindowValueRaw;
        this.PreviousWindowValueRaw = PreviousWindowValueRaw;
        this.TotalValueRaw = TotalValueRaw;
        this.LastWindowValueFloat = LastWindowValueFloat;
        this.TotalValueFloat = TotalValueFloat;
        this.LastWindowPercentile = LastWindowPercentile;
        this.TotalPercentile = TotalPercentile;
        this.PeerLastWindowPercentile = PeerLastWindowPercentile;
        this.PeerTotalPercentile = PeerTotalPercentile;
        this.EcLastWindowPercentile = EcLastWindowPercentile;
        this.EcTotalPercentile = EcTotalPercentile;
    }

    /// <summary>
    /// There is no float for the previous window, only its raw string.
    /// </summary>
    public int? WindowMinutes { get; init; }
    public string LastWindowValueRaw { get; init; }
    public string PreviousWindowValueRaw { get; init; }
    public string TotalValueRaw { get; init; }
    public double? LastWindowValueFloat { get; init; }
    public double? TotalValueFloat { get; init; }
    public int? LastWindowPercentile { get; init; }
    public int? TotalPercentile { get; init; }
    public int? PeerLastWindowPercentile { get; init; }
    public int? PeerTotalPercentile { get; init; }
    public int? EcLastWindowPercentile { get; init; }
    public int? EcTotalPercentile { get; init; }

    /// <summary>
    /// The out order matches the constructor order, which keeps positional patterns such as `var
    /// (minutes, raw, ...) = metric` lined up with construction.
    /// </summary>
    public void Deconstruct(
        out int? WindowMinutes,
        out string LastWindowValueRaw,
        out string PreviousWindowValueRaw,
        out string TotalValueRaw,
        out double? LastWindowValueFloat,
        out double? TotalValueFloat,
        out int? LastWindowPercentile,
        out int? TotalPercentile,
        out int? PeerLastWindowPercentile,
        out int? PeerTotalPercentile,
        out int? EcLastWindowPercentile,
        out int? EcTotalPercentile)
    {
        WindowMinutes = this.WindowMinutes;
        LastWindowValueRaw = this.LastWindowValueRaw;
        PreviousWindowValueRaw = this.PreviousWindowValueRaw;
        TotalValueRaw = this.TotalValueRaw;
        LastWindowValueFloat = this.LastWindowValueFloat;
        TotalValueFloat = this.TotalValueFloat;
        LastWindowPercentile = this.LastWindowPercentile;
        TotalPercentile = this.TotalPercentile;
        PeerLastWindowPercentile = this.PeerLastWindowPercentile;
        PeerTotalPercentile = this.PeerTotalPercentile;
        EcLastWindowPercentile = this.EcLastWindowPercentile;
        EcTotalPercentile = this.EcTotalPercentile;
    }
}

internal sealed record WeChatApiCacheStatus(
    bool IsRefreshing,
    long? LastAttemptMs,
    long? LastSuccessMs,
    int LastEndpointCount,
    string LastError)
{
    /// <summary>
    /// These explicit properties replace the generated ones, and each takes the same-named
    /// constructor parameter as its initial value.
    /// </summary>
    public bool IsRefreshing { get; init; } = IsRefreshing;
    public long? LastAttemptMs { get; init; } = LastAttemptMs;
    public long? LastSuccessMs { get; init; } = LastSuccessMs;
    public int LastEndpointCount { get; init; } = LastEndpointCount;
    public string LastError { get; init; } = LastError;
}
