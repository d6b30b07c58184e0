using System;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// The calling program's window manager, which owns the windows by name.
    /// </summary>
    public interface IWindowingManager
    {
        object GetWindowContent(string windowName);

        void CloseWindow(string windowName);

        void CreateWindow(string windowName, object content, Uri windowIconUri, WindowPosition windowPosition, double width, double height, bool showWindow);
    }
}
