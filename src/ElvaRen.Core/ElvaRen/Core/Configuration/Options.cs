/*
 * Enums for age units, timestamp and value aggregates, and threshold comparison operators used by
 * check options.
 */
namespace ElvaRen.Core.Configuration;

public enum AgeUnit { Seconds, Minutes, Hours, Days }

public enum TimestampAggregate { Oldest, Newest, Average }

public enum ValueAggregate { Max, Min, Avg, Sum, Count }

public enum ThresholdOperator
{
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual,
    EqualTo,
    NotEqualTo,
    Between,
    Outside
}
