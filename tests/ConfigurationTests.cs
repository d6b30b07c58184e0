/*
 * Tests settings kept in the application configuration, logging to a file, and the UI culture
 * service. GlobalVariables and CultureService are static and shared, so tests that change them
 * restore the old value in finally. The missing-section test rewrites the config through
 * TestHelper before reading it.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Mivinia.AutomationTools.Utility;
using Xunit;

namespace Mivinia.AutomationTools.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void SettingIsSavedToTheConfigFileAndReadBack()
        {
            var oldValue = GlobalVariables.ShowRuler;
            // The setter is expected to save through to the configuration section, which the
            // second assertion reads back.
            GlobalVariables.ShowRuler = !oldValue;
            try
            {
                Assert.Equal(!oldValue, GlobalVariables.ShowRuler);
                Assert.Equal(!oldValue, GlobalVariablesConfigurationSection.GetConfigurationSection().ShowRuler);
            }
            finally
            {
                GlobalVariables.ShowRuler = oldValue;
            }
        }

        [Fact]
        public void MissingSectionIsCreatedWithDefaults()
        {
            // After a bare GlobalVariables element is written, the typed lookup returns null, so
            // the next call must create and save the section.
            TestHelper.WriteConfigSection(new XElement("GlobalVariables"));
            Assert.Null(ConfigurationHelper.GetConfigurationSection<GlobalVariablesConfigurationSection>("GlobalVariables"));

            GlobalVariablesConfigurationSection.GetConfigurationSection();

            var saved = ConfigurationHelper.GetConfigurationSection<GlobalVariablesConfigurationSection>("GlobalVariables");
            Assert.NotNull(saved);
            // The defaults after creation are paranoid mode on, debug mode off and the expected
            // windowing manager name.
            Assert.True(saved.IsParanoidModeOn);
            Assert.False(saved.DebugMode);
            Assert.Equal("AvalonDockWindowingManager", saved.WindowingManager);
            // Only the decoded length of the key is checked.
            Assert.Equal(48, Convert.FromBase64String(saved.AdminPublicKey).Length);
        }

        [Fact]
        public void LogLinesReachTheConfiguredFile()
        {
            // A fresh GUID lets the assertions find this call's lines in a log that other tests
            // also write to.
            var marker = Guid.NewGuid().ToString();

            Logger.Write("message " + marker, typeof(ConfigurationTests), "method", new InvalidOperationException("failure " + marker));

            var log = TestHelper.ReadLog();
            // The label is padded to a fixed column before the value.
            Assert.Contains("Message:       message " + marker, log);
            Assert.Contains("Type:          " + typeof(ConfigurationTests), log);
            Assert.Contains("System.InvalidOperationException: failure " + marker, log);
        }

        [Fact]
        public void CultureSwitchesAndRaisesUICultureChanged()
        {
            Assert.Equal("en", LocalizationConfigurationSection.GetConfigurationSection().DefaultLanguage.Name);

            var oldCulture = CultureService.UICulture;
            CultureService.UICultureChangedEventArgs args = null;
            // The handler is kept in a variable so the same delegate can be unsubscribed.
            EventHandler<CultureService.UICultureChangedEventArgs> handler = (s, e) => args = e;
            CultureService.UICultureChanged += handler;
            try
            {
                CultureService.UICulture = new CultureInfo("ru-RU");

                Assert.Equal("ru-RU", CultureService.UICulture.Name);
                // The event carries the previous culture instance and the new one.
                Assert.Same(oldCulture, args.OldCulture);
                Assert.Equal("ru-RU", args.NewCulture.Name);
            }
            finally
            {
                CultureService.UICultureChanged -= handler;
                CultureService.UICulture = oldCulture;
            }
        }
    }
}
