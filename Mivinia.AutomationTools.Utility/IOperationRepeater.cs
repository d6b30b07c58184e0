namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// Marks an operation that repeats one iteration by period.
	/// </summary>
	public interface IOperationRepeater
	{
	}
}
