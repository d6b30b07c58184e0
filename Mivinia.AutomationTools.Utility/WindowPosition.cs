/*
 * Lists window placements; Center is the only one.
 */
namespace Mivinia.AutomationTools.Utility
{
    public enum WindowPosition
    {
        Center
    }
}
