/*
 * Writes formatted log entries through System.Diagnostics.Trace. When the Logging section enables
 * logging, the static constructor prepares the target path according to the file option. It then
 * registers a named TextWriterTraceListener and hooks process exit to flush and remove that
 * listener. Each Write overload holds a shared lock and swallows exceptions raised while writing.
 * The richer overloads write the common header through Write(message) while still holding the
 * lock, which Monitor allows re-entrantly, so one entry's lines stay together.
 */
namespace Mivinia.AutomationTools.Utility
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Provides methods for logging both success scenarios and problems.
    /// </summary>
    public static class Logger
    {
        private static readonly object locker;

        static Logger()
        {
            // Assigned before the try because the catch below calls Write, which locks on this
            // object. A null lock target would throw out of the static constructor.
            locker = new object();

            try
            {
                LoggingConfigurationSection configurationSection = LoggingConfigurationSection.GetConfigurationSection();
                bool logIsEnabled = configurationSection.LogIsEnabled;
                FileOptions fileOptions = configurationSection.LogFileOptions;
                string logFilePath = configurationSection.LogFilePath;

                if (logIsEnabled)
                {
                    switch (fileOptions)
                    {
                        case FileOptions.OverwriteExistingFile:
                            if (File.Exists(logFilePath))
                            {
                                // TextWriterTraceListener opens an existing file for appending, so
                                // overwrite mode has to empty the file first.
                                File.WriteAllText(logFilePath, string.Empty);
                            }

                            break;
                        case FileOptions.CreateNewFile:
                            DateTime now = DateTime.Now;
                            // The new name adds the day, month, year, hour and minute, without
                            // zero padding, to the base name and always ends in .log. Two starts
                            // within the same minute therefore share one file.
                            logFilePath = Path.Combine(Path.GetDirectoryName(logFilePath), $"{Path.GetFileNameWithoutExtension(logFilePath)}_{now.Day}_{now.Month}_{now.Year}-{now.Hour}_{now.Minute}.log");
                            break;
                        case FileOptions.AppendToExistingFile:
                            break;
                    }

                    // The name lets Destructor find and remove this listener. When logging is
                    // disabled, no listener is added and entries reach only the listeners Trace
                    // already had.
                    Trace.Listeners.Add(new TextWriterTraceListener(logFilePath, "TraceListener"));
                    AppDomain.CurrentDomain.ProcessExit += Destructor;
                }
            }
            catch (Exception exception)
            {
                // Goes through whatever listeners exist. If the failure happened before the
                // listener was added, the log file receives nothing.
                Write("Logger's constructor failed", typeof(Logger), "ctor", exception);
            }
        }

        public enum FileOptions
        {
            AppendToExistingFile,
            OverwriteExistingFile,
            CreateNewFile
        }

        private static void Destructor(object sender, EventArgs eventArgs)
        {
            Trace.Flush();
            Trace.Listeners.Remove("TraceListener");
        }

        public static void Write(string message)
        {
            lock (locker)
            {
                try
                {
                    // Labels are left-aligned in 15 characters so that every value starts in the
                    // same column.
                    Trace.WriteLine(string.Empty);
                    Trace.WriteLine("--------------------------------------------------------------------");
                    Trace.WriteLine($"{"Date:",-15}{DateTime.Now.ToLongDateString()}");
                    Trace.WriteLine($"{"Time:",-15}{DateTime.Now.ToLongTimeString()}");
                    Trace.WriteLine($"{"Message:",-15}{message}");
                    Trace.Flush();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public static void Write(string message, object exception)
        {
            lock (locker)
            {
                Write(message);

                try
                {
                    // Each newline is followed by 15 spaces, the width of the label column, so the
                    // continuation lines of a multi-line exception text line up under the value.
                    Trace.WriteLine($"{"Exception:",-15}{exception.ToString().Replace("\n", $"{"\n",-16}")}");
                    Trace.Flush();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public static void Write(string message, Type type, object method, object exception)
        {
            lock (locker)
            {
                Write(message);

                try
                {
                    Trace.WriteLine($"{"Type:",-15}{type}");
                    Trace.WriteLine($"{"Method:",-15}{method}");
                    Trace.WriteLine($"{"Exception:",-15}{exception.ToString().Replace("\n", $"{"\n",-16}")}");
                    Trace.Flush();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }

        public static void Write(Type type, object method, object exception)
        {
            lock (locker)
            {
                // Writes a header with an empty message, then the same details as the overload
                // above.
                Write(string.Empty);

                try
                {
                    Trace.WriteLine($"{"Type:",-15}{type}");
                    Trace.WriteLine($"{"Method: ",-15}{method}");
                    Trace.WriteLine($"{"Exception: ",-15}{exception.ToString().Replace("\n", $"{"\n",-16}")}");
                    Trace.Flush();
                }
                catch (Exception)
                {
                    // ignored
                }
            }
        }
    }
}
