using ElvaRen.Core.Checks;

namespace ElvaRen.Core.Configuration;

public readonly record struct ThresholdResult(CheckStatus Status, string Reason);

/// <summary>
/// A numeric observation tested against a warning level and a failure level on one operator.
/// "Between" and "Outside" also use WarnUpper/FailUpper as the upper end of the band.
/// </summary>
public sealed class MetricThreshold
{
    /// <summary>
    /// EqualTo and NotEqualTo use a tolerance, so 0.1 + 0.2 counts as equal to 0.3.
    /// </summary>
    private const double Epsilon = 0.000000001;

    public ThresholdOperator Operator { get; set; }

    public double? Warn { get; set; }

    public double? Fail { get; set; }

    /// <summary>The upper end of the warning band, for Between and Outside.</summary>
    public double? WarnUpper { get; set; }

    /// <summary>The upper end of the failure band, for Between and Outside.</summary>
    public double? FailUpper { get; set; }

    /// <summary>Fail wins over Warn even when both bounds would catch the same value.</summary>
    public ThresholdResult Evaluate(double value)
    {
        // Fail is tested first, so a value past both levels reports only fail. With neither level
        // set, every value is healthy.
        if (Fail.HasValue && Breaches(value, Fail.Value, FailUpper))
        {
            return new(CheckStatus.Unhealthy, $"{value:0.##} {Describe(Fail.Value, FailUpper)} (fail)");
        }

        if (Warn.HasValue && Breaches(value, Warn.Value, WarnUpper))
        {
            return new(CheckStatus.Degraded, $"{value:0.##} {Describe(Warn.Value, WarnUpper)} (warn)");
        }

        return new(CheckStatus.Healthy, "within thresholds");
    }

    /// <summary>
    /// Between is inclusive: with bound 5 and upper 10, both 5 and 10 breach. Outside breaches at
    /// 4.99 or 10.01. For both, a missing upper never breaches. An operator outside the listed
    /// values never breaches.
    /// </summary>
    private bool Breaches(double value, double bound, double? upper) => Operator switch
    {
        ThresholdOperator.GreaterThan => value > bound,
        ThresholdOperator.GreaterThanOrEqual => value >= bound,
        ThresholdOperator.LessThan => value < bound,
        ThresholdOperator.LessThanOrEqual => value <= bound,
        ThresholdOperator.EqualTo => Math.Abs(value - bound) < Epsilon,
        ThresholdOperator.NotEqualTo => Math.Abs(value - bound) >= Epsilon,
        ThresholdOperator.Between => upper.HasValue && value >= bound && value <= upper.Value,
        ThresholdOperator.Outside => upper.HasValue && (value < bound || value > upper.Value),
        _ => false
    };

    /// <summary>
    /// Numbers are shown with at most two decimals, so 3.14159 is written as 3.14.
    /// </summary>
    private string Describe(double bound, double? upper) => Operator switch
    {
        ThresholdOperator.GreaterThan => $"> {bound:0.##}",
        ThresholdOperator.GreaterThanOrEqual => $">= {bound:0.##}",
        ThresholdOperator.LessThan => $"< {bound:0.##}",
        ThresholdOperator.LessThanOrEqual => $"<= {bound:0.##}",
        ThresholdOperator.EqualTo => $"== {bound:0.##}",
        ThresholdOperator.NotEqualTo => $"!= {bound:0.##}",
        ThresholdOperator.Between => $"between {bound:0.##} and {upper:0.##}",
        ThresholdOperator.Outside => $"outside {bound:0.##}..{upper:0.##}",
        _ => bound.ToString("0.##")
    };
}
