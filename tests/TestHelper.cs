using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Xunit;

// Logger, GlobalVariables and CultureService are process-wide, and several tests read the log or
// rewrite the configuration file, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mivinia.AutomationTools.Tests
{
    internal static class TestHelper
    {
        /// <summary>
        /// The file named by the Logging section of App.config, relative to the output folder.
        /// </summary>
        public static string ReadLog()
        {
            Mivinia.AutomationTools.Utility.Logger.Write("flush");
            using (var stream = new FileStream(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tests.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces the section's element in the test configuration file, or, given only a name,
        /// removes the section and its declaration.
        /// </summary>
        public static void WriteConfigSection(XElement section)
        {
            var path = ConfigurationHelper.AppConfigFile;
            var document = XDocument.Load(path);
            document.Root.Element(section.Name)?.Remove();
            if (section.HasAttributes || section.HasElements)
                document.Root.Add(section);
            else
                document.Root.Element("configSections").Elements("section").SingleOrDefault(e => (string)e.Attribute("name") == section.Name.LocalName)?.Remove();
            document.Save(path);
        }

        public static uint FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return (uint)port;
        }

        public static string NewDirectory()
        {
            var path = Path.Combine(Path.GetTempPath(), "mivinia-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
