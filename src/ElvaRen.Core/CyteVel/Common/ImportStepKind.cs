namespace CyteVel.Common;

/// <summary>Severity of an import step.</summary>
public enum ImportStepKind
{
    /// <summary>
    /// Members run from least to most severe, so reordering them changes any ordinal comparison.
    /// </summary>
    Ok,
    Warning,
    Error,
}
