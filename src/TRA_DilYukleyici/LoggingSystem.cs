/*
 * Gives optional file logging through a static facade that forwards each call to a single private
 * Logger, or drops it silently while logging is off. EnableLogging creates the Logger and opens
 * log.txt in the given folder for appending; if opening fails, logging stays off. Warning, error
 * and information messages get a bracketed tag and a tab, and each message is written as one line.
 * DisableLogging closes the file so logging can be enabled again.
 */
using System;
using System.IO;
using System.Text;

namespace TRA_LanguageInstaller
{
    class LoggingSystem
    {
// ReSharper disable InconsistentNaming
        private static Logger s_Logger;
// ReSharper restore InconsistentNaming

        public static void EnableLogging(string path) 
        {
            // While logging is on, later calls are ignored, so the folder from the first call
            // stays in use.
            if (s_Logger != null)
                return;

            s_Logger = new Logger();
            
            try
            {
                s_Logger.Init(path);
            }
            catch 
            {
                // Init fails if the file cannot be opened, for example when the folder is missing
                // or the file is locked; closing and clearing the Logger turns every later log
                // call into a no-op.
                s_Logger.Close();
                s_Logger = null;
            }
        }

        public static void DisableLogging()
        {
            if (s_Logger == null)
                return;

            s_Logger.Close();
            s_Logger = null;
        }

        public static void LogWarningMessage(string format, params string[] s)
        {
            if (s_Logger != null)
                s_Logger.LogWarningMessage(format, s);
        }

        public static void LogErrorMessage(string format, params string[] s)
        {
            if (s_Logger != null)
                s_Logger.LogErrorMessage(format, s);
        }

        public static void LogInformationMessage(string format, params string[] s)
        {
            if (s_Logger != null)
                s_Logger.LogInformationMessage(format, s);
        }

        public static void LogMessage(string format, params string[] s)
        {
            if (s_Logger != null)
                s_Logger.LogMessage(format, s);
        }

        public static void LogMessage(string s, bool doDoubleNL) 
        {
            if (s_Logger != null)
                s_Logger.LogMessage(s, doDoubleNL);
        }

        public static void LogMessage(string s)
        {
            if (s_Logger != null)
                s_Logger.LogMessage(s);
        }
 
        private class Logger
        {
// ReSharper disable InconsistentNaming
            static string s_DoubleNewLine = Environment.NewLine + Environment.NewLine;
            
            StreamWriter fLog = null;
// ReSharper restore InconsistentNaming

            void LogGeneralInformation()
            {
                fLog.Write(s_DoubleNewLine);

                fLog.WriteLine("Launcher version: ");

                fLog.WriteLine("OS version: ");

                fLog.WriteLine("CLR version: ");

                fLog.WriteLine("Date/Time: ");
            }

            #region CTOR & INIT

            public void Init(string path)
            {
                string pathToLog = Path.Combine(path, "log.txt");

                // Appending keeps earlier sessions, and AutoFlush pushes each line to the file at
                // once, so lines written before a crash are kept.
                fLog = new StreamWriter(pathToLog, true, Encoding.UTF8);
                fLog.AutoFlush = true;
                fLog.Write(s_DoubleNewLine);
                fLog.WriteLine("");

                LogGeneralInformation();
            }

            #endregion

            #region Message Logging

            public void LogWarningMessage(string format, params string[] s)
            {
                // The tag is joined on before formatting, so placeholders in format still work:
                // "{0} missing" with "x" becomes "[Warning]", a tab, then "x missing".
                LogMessage("[" + LogMsgType.Warning + "]\t" + format, s);
            }

            public void LogWarningMessage(string s)
            {
                // Passing s as an argument rather than as the format keeps any braces in it
                // literal.
                LogMessage("[" + LogMsgType.Warning + "]\t{0}", s);
            }

            public void LogErrorMessage(string format, params string[] s)
            {
                LogMessage("[" + LogMsgType.Error + "]\t" + format, s);
            }

            public void LogErrorMessage(string s)
            {
                LogMessage("[" + LogMsgType.Error + "]\t{0}", s);
            }

            public void LogInformationMessage(string format, params string[] s)
            {
                LogMessage("[" + LogMsgType.Information + "]\t" + format, s);
            }

            public void LogInformationMessage(string s)
            {
                LogMessage("[" + LogMsgType.Information + "]\t{0}", s);
            }

            public void LogMessage(string format, params string[] s)
            {
                // String.Format throws FormatException when a placeholder has no matching
                // argument, such as "{1}" with one string, and that exception reaches the caller.
                var formatedString = String.Format(format, s);

                LogMessage(formatedString);
            }

            public void LogMessage(string s)
            {
                fLog.WriteLine(s);
            }

            public void LogMessage(string s, bool doDoubleNL)
            {
                // True writes two line breaks before the message, leaving a visible gap after
                // earlier lines.
                if (doDoubleNL)
                    fLog.Write(s_DoubleNewLine);

                fLog.WriteLine(s);
            }

            #endregion

            public void Close()
            {
                // This check is needed because Init may fail before the writer is assigned.
                if (fLog == null)
                    return;

                fLog.Close();
            }            
        }
    }
}
