namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Marks an operation that runs at most once at a time.
    /// </summary>
    public interface IOperationPrimitive
    {
    }
}
