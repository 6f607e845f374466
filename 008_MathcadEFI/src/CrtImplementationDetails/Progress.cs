/*
 * Declares a three-value state enum and two types without behaviour.
 */
namespace CrtImplementationDetails;

internal class Progress
{
	internal enum State
	{
		NotStarted,
		Started,
		Completed
	}
}

internal struct LanguageSupport
{
	private int message;
}

internal class ThisModule
{
}
