// Stand-in for the Agilent.Apa.MfgTools manufacturing utility library: logging and miscellaneous helpers.
using System;
using System.IO;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>Log verbosity levels, in the names the operations use (all are written to the log).</summary>
    public enum LogVerbosityEnum
    {
        All, Always, BareMinimum, BasicFunctionality, Brief, CALLOG_LEVEL_LESS_VERBOSE, CALLOG_LEVEL_NORMAL, CALLOG_LEVEL_VERBOSE, CalTest_Cal_Deep, CalTest_Cal_Low, ChattyDebug, CommunicationAndData, Critical, DEBUG, DEFAULT, DETAILED, Debug, Debugging, Detail, Detailed, Diagnostic, Diagnostic1, ERROR, ERRORS, ERROR_VERBOSE, EXTRA_VERBOSE, Error, ErrorInfo, Errors, ErrorsOnly, FAILURE, Flatness, FullDebug, GENERAL, HIGH, High, HighVerbosity, Higher, INFO, Info, InteractivePaused, LOW, LogShortOnly, LogVeryShortOnly, Low, LowVerbosity, MEDIUM, MESSAGE_LEVEL_, MESSAGE_LEVEL_1, MESSAGE_LEVEL_2, MESSAGE_LEVEL_3, Mandatory, Maximum, Medium, Minimal, Minimum, Mnemonic, Moderate, NORMAL, None, Normal, Programmer, QUIET, Raw, RawData, RequiredError, RequiredInfo, STANDARD, Silent, Simple, Standard, Summary, TERSE, TestSummaryOnly, TestSummaryWithComments, Trace, TraceVerbose, VERBOSE, Verbose, VeryHigh, VeryVerbose, Warning, full_status, main_status, verbosityDebug, verbosityVerbose
    }

    /// <summary>Writes the operations' log text.</summary>
    public static class LoggingUtils
    {
        /// <summary>Where the log text goes; the host sets it.</summary>
        public static TextWriter Writer { get; set; } = Console.Out;

        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text)
        {
            Writer.WriteLine(text);
        }

        /// <summary>Writes the text padded to the given width, leaving the line open for what follows.</summary>
        public static void WriteTextBasedOnVerbosity(LogVerbosityEnum verbosity, string text, int width)
        {
            Writer.Write(text.PadRight(width));
        }

        public static void logErrorMessage(string source, string message)
        {
            Writer.WriteLine("ERROR [" + source + "] " + message);
        }
    }

    public static partial class MiscUtils
    {
        /// <summary>Waits for the instruments to settle; the simulated bench settles at once, so this returns at once.</summary>
        public static void sleep(int milliseconds)
        {
        }
    }
}
