/*
 * Tests window recreation against an in-memory manager that stores each window's content, size,
 * position and visibility by name. A hidden 100 by 100 window is created, then recreated at 640 by
 * 480, and the stored entry must hold the same content object, centered and shown.
 */
using System;
using System.Collections.Generic;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class WindowingTests
    {
        /// <summary>
        /// The calling program's window manager, keeping window contents by name.
        /// </summary>
        private class WindowingManager : IWindowingManager
        {
            public readonly Dictionary<string, (object Content, double Width, double Height, WindowPosition Position, bool Shown)> Windows =
                new Dictionary<string, (object, double, double, WindowPosition, bool)>();

            public object GetWindowContent(string windowName) => Windows[windowName].Content;

            public void CloseWindow(string windowName) => Windows.Remove(windowName);

            public void CreateWindow(string windowName, object content, Uri windowIconUri, WindowPosition windowPosition, double width, double height, bool showWindow)
            {
                Windows.Add(windowName, (content, width, height, windowPosition, showWindow));
            }
        }

        [Fact]
        public void RecreatedWindowGetsTheOldContentWithTheGivenSize()
        {
            var manager = new WindowingManager();
            var content = new object();
            manager.CreateWindow("Log", content, null, WindowPosition.Center, 100, 100, false);

            manager.RecreateWindow("Log", width: 640, height: 480);

            // Double literals keep the tuple types equal to the stored value, and true expects a
            // shown window although the original was hidden.
            Assert.Equal((content, 640.0, 480.0, WindowPosition.Center, true), manager.Windows["Log"]);
        }
    }
}
