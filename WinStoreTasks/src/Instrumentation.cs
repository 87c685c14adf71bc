using System;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace WinStore.Instrumentation
{
    /// <summary>
    /// The store's log, written to System.Diagnostics.Trace.
    /// </summary>
    public static class Log
    {
        public static void LogInformation(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public static void LogWarning(string format, params object[] args)
        {
            Trace.TraceWarning(format, args);
        }

        public static void LogExceptionCatch(Exception exception, string format, params object[] args)
        {
            Trace.TraceError("{0} {1}", string.Format(format, args), exception);
        }

        /// <summary>
        /// Logs an exception that is about to be thrown and returns it, for a throw statement.
        /// </summary>
        public static T LogExceptionThrow<T>(T exception) where T : Exception
        {
            Trace.TraceError("Throwing {0}", exception);
            return exception;
        }
    }

    public static class LogHelper
    {
        /// <summary>
        /// This machine's IP addresses, comma separated.
        /// </summary>
        public static string GetIpAddressList()
        {
            return string.Join(", ", NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(networkInterface => networkInterface.GetIPProperties().UnicastAddresses)
                .Select(address => address.Address));
        }
    }

    public static class StoreHelper
    {
        public static Task FlushLogAsync()
        {
            DoLogFlush();
            return Task.CompletedTask;
        }

        public static void DoLogFlush()
        {
            Trace.Flush();
        }
    }
}
