/*
 * Appends each unhandled managed exception raised through
 * `AndroidEnvironment.UnhandledExceptionRaiser` to `FatalLog.txt` in the outbox folder. Each entry
 * has a separator line, a timestamp, the message, the target site and the full exception text.
 * Each `RegisterEvents` call adds another subscription, so calling it twice writes every entry
 * twice. The handler leaves `Handled` unset, and failures while logging are swallowed.
 */
using Android.Runtime;
using SelteTia;
using System;
using System.IO;

namespace SolvaLin.Droid
{
    public static class ErrorLog
    {
        public static void RegisterEvents()
        {
            if (AppDomain.CurrentDomain != null)
            {
                AndroidEnvironment.UnhandledExceptionRaiser += OnAndroidEnvironmentUnhandledExceptionRaiser;
            }

        }

        public static void OnAndroidEnvironmentUnhandledExceptionRaiser(object sender, RaiseThrowableEventArgs unhandledExceptionEventArgs)
        {
            try
            {
                string sLogFileName = Path.Combine(SelteTia.SelteTia.GetOutBoxFolder(), "FatalLog.txt");
                // The third value is the whole exception, so its type, message and stack trace are
                // written after the message and target.
                string sMsg = string.Format("Message Exception {0}\r\nTarget: {1}\r\nError: {2}\r\n", unhandledExceptionEventArgs.Exception.Message, unhandledExceptionEventArgs.Exception.TargetSite, unhandledExceptionEventArgs.Exception);

                try
                {
                    // `File.AppendText` creates the file if it does not exist, so the first crash
                    // starts the log.
                    using (var writer = File.AppendText(sLogFileName))
                    {
                        writer.WriteLine("---------------------------------------");
                        writer.WriteLine(DateTime.Now.ToString());
                        writer.WriteLine(sMsg);
                    }
                }
                catch { }
            }
            catch
            { Console.WriteLine("Catch"); }

        }
    }

}
