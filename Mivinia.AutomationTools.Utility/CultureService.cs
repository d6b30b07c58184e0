namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Threading;

    /// <summary>
    /// Provides multi-language support.
    /// </summary>
    public static class CultureService
    {
        /// <summary>
        /// Gets all cultures supported by the application.
        /// </summary>
        private static List<CultureInfo> supportedCultures;

        /// <summary>
        /// Occurs when the current culture is changed.
        /// </summary>
        public static event EventHandler<UICultureChangedEventArgs> UICultureChanged;

        /// <summary>
        /// Subscribing to UICultureChanged runs this constructor first. So no handler can be
        /// attached yet, and the initial culture change raised here is never observed.
        /// </summary>
        static CultureService()
        {
            supportedCultures = new List<CultureInfo>();
            supportedCultures.Add(new CultureInfo("en"));
            supportedCultures.Add(new CultureInfo("ru-RU"));

            UICulture = LocalizationConfigurationSection.GetConfigurationSection().DefaultLanguage;
        }

        public static List<CultureInfo> SupportedCultures => supportedCultures;

        /// <summary>
        /// Gets or sets the culture used when retrieving localized resources.
        /// </summary>
        public static CultureInfo UICulture
        {
            // Reflects only the calling thread's culture.
            get => Thread.CurrentThread.CurrentUICulture;
            set
            {
                Requires.NotNull(value, nameof(value));
                CultureInfo oldCulture = Thread.CurrentThread.CurrentUICulture;
                // CultureInfo does not overload ==, so this compares references. A separately
                // created instance of the same culture still counts as a change and raises the
                // event.
                if (value == oldCulture)
                {
                    return;
                }

                // The default covers threads created later that set no culture of their own.
                // CurrentUICulture covers the calling thread.
                CultureInfo.DefaultThreadCurrentUICulture = value;
                CultureInfo.CurrentUICulture = value;
                UICultureChanged.RaiseEvent(null, new UICultureChangedEventArgs(oldCulture, value));
            }
        }

        /// <summary>
        /// Provides arguments for when the UI thread's culture changes.
        /// </summary>
        public class UICultureChangedEventArgs : EventArgs
        {
            public UICultureChangedEventArgs(CultureInfo oldCulture, CultureInfo newCulture)
            {
                OldCulture = oldCulture;
                NewCulture = newCulture;
            }

            public CultureInfo OldCulture { get; }

            public CultureInfo NewCulture { get; }
        }
    }
}
