/*
 * Replaces a named window with a new one that has the same content. The content must be read
 * before CloseWindow, and icon, position, size and visibility come from the arguments.
 */
using System;

namespace Mivinia.AutomationTools.Utility
{
    public static class WindowingManagerHelper
    {
        public static void RecreateWindow(
            this IWindowingManager manager,
            string windowName,
            Uri windowIconUri = null,
            WindowPosition windowPosition = WindowPosition.Center,
            double width = 250,
            double height = 250,
            bool showWindow = true)
        {
            var oldContent = manager.GetWindowContent(windowName);
            manager.CloseWindow(windowName);
            manager.CreateWindow(windowName, oldContent, windowIconUri, windowPosition, width, height, showWindow);
        }
    }  
}
