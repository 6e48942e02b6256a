/*
 * Logs the first unhandled exception of each registered application domain to a time-stamped file,
 * then runs an optional callback. Registration keeps the folder and callback in a static
 * dictionary keyed by domain id and subscribes one shared handler. That handler looks up the
 * raising domain's entry, lets only one call through via an entry flag, unsubscribes itself, and
 * writes text built by walking the exception chain.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Utilities.Common.Extensions
{
    public static class AppDomainExtensions
    {
        static AppDomainExtensions()
        {
            _appDomainInfos = new Dictionary<int, (int enter, string logFolder, UnhandledExceptionEventHandler callback)>();
        }

        /// <summary>
        /// Per-domain state keyed by domain id; enter starts at 0, is set to 1 by the first handler
        /// call, and is never reset.
        /// </summary>
        private static Dictionary<int, (int enter, string logFolder, UnhandledExceptionEventHandler callback)> _appDomainInfos;

        public static void LogUnhandledException(this AppDomain appDomain, string logFolder)
        {
            // Dictionary.Add throws ArgumentException if this domain id is already registered, so
            // the subscription below is then skipped.
            _appDomainInfos.Add(appDomain.Id, (0, logFolder, null));

            appDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        public static void LogUnhandledException(this AppDomain appDomain, string logFolder, UnhandledExceptionEventHandler callback)
        {
            _appDomainInfos.Add(appDomain.Id, (0, logFolder, callback));

            appDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            DateTime now = DateTime.Now;

            var appDomain = sender as AppDomain ?? AppDomain.CurrentDomain;

            // Gets a reference to the stored tuple, not a copy, so the exchange below updates the
            // dictionary entry itself; an unregistered domain gives a null reference and is
            // ignored.
            ref var info = ref CollectionsMarshal.GetValueRefOrNullRef(_appDomainInfos, appDomain.Id);

            if (!Unsafe.IsNullRef(ref info))
            {
                // Only the call that swaps 0 for 1 proceeds; concurrent or later calls see 1 and
                // do nothing.
                if (Interlocked.Exchange(ref info.enter, 1) == 0)
                {
                    appDomain.UnhandledException -= CurrentDomain_UnhandledException;

                    if (e.ExceptionObject is Exception exception)
                    {
                        if (!Directory.Exists(info.logFolder)) { Directory.CreateDirectory(info.logFolder); }

                        var logText = GenerateLogUnhandledException(exception, now);

                        // The file name has one-second resolution, so two writes in the same
                        // second append to one file.
                        File.AppendAllText(Path.Combine(info.logFolder, now.ToString("yy-MM-dd-HH-mm-ss") + "-critical_domain_exception.log"), logText);
                    }

                    info.callback?.Invoke(sender, e);
                }
            }
        }

        private static string GenerateLogUnhandledException(Exception exception, DateTime dateTime)
        {
            var text = new StringBuilder();

            text.Append(new string('-', 4)).Append(dateTime.ToString(" dd-MM-yyyy HH:mm:ss ")).Append(new string('-', 24));

            RecursiveJoinExceptionString(exception, text);

            text.AppendLine().AppendLine().Append("Win32 error: ").Append(Marshal.GetLastWin32Error().ToString()).AppendLine();

            text.AppendLine().Append("Current stack: ").AppendLine().Append(Environment.StackTrace);

            return text.ToString();
        }

        /// <summary>
        /// Appends the message, the stack trace if any and a separator, then recurses into the
        /// inner exception, so blocks appear outermost first.
        /// </summary>
        private static void RecursiveJoinExceptionString(Exception exception, StringBuilder sb)
        {
            sb.AppendLine().AppendLine().Append("Error: ").Append(exception.Message);

            if (!String.IsNullOrEmpty(exception.StackTrace))
            {
                sb.AppendLine().AppendLine().Append("StackTrace: ").AppendLine().Append(exception.StackTrace);
            }

            sb.AppendLine().Append(new string('-', 24));

            if (exception.InnerException != null)
            {
                RecursiveJoinExceptionString(exception.InnerException, sb);
            }
        }

    }

}
