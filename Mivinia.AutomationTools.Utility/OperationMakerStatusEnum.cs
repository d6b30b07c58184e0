/*
 * Lists three states: idle, running and paused.
 */
namespace Mivinia.AutomationTools.Utility
{
    public enum OperationMakerStatusEnum
    {
        Idle,
        Running,
        Paused
    }
}
