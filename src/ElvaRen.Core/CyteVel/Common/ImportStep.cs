namespace CyteVel.Common;

/// <summary>One line of an install, setup or import report.</summary>
public sealed record ImportStep(ImportStepKind Kind, string Message)
{
	public static ImportStep Ok(string message) => new(ImportStepKind.Ok, message);

	public static ImportStep Warning(string message) => new(ImportStepKind.Warning, message);

	public static ImportStep Error(string message) => new(ImportStepKind.Error, message);

	/// <summary>Prints the line the way the install steps print theirs.</summary>
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public void Print()
	{
		switch (Kind)
		{
			case ImportStepKind.Ok: InstallSteps.Ok(Message); break;
			case ImportStepKind.Warning: InstallSteps.Warning(Message); break;
			default: InstallSteps.Error(Message); break;
		}
	}
}
