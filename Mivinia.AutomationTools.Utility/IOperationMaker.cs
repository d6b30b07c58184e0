namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Marks an operation that reports progress and time.
    /// </summary>
    public interface IOperationMaker
    {
    }
}
