using System;
using System.IO;
using Newtonsoft.Json;

namespace LantaNex.Common
{
    /// <summary>
    /// One line per event (UTC time, level, message, data as JSON, exception) in a log file beside
    /// the keyring. Logging never throws.
    /// </summary>
    internal static class DiagnosticLog
    {
        private const string LogFile = "lantanex.log";
        private static readonly object Gate = new object();

        public static void Info(string message, object data)
        {
            Write("INFO", message, data, null);
        }

        public static void Error(string message, Exception exception)
        {
            Write("ERROR", message, null, exception);
        }

        public static void Error(string message, Exception exception, object data)
        {
            Write("ERROR", message, data, exception);
        }

        private static void Write(string level, string message, object data, Exception exception)
        {
            try
            {
                string line = DateTime.UtcNow.ToString("o") + " " + level + " " + message;
                if (data != null) line += " " + JsonConvert.SerializeObject(data);
                // Serialized as a JSON string so the stack trace stays on the one line.
                if (exception != null) line += " " + JsonConvert.SerializeObject(exception.ToString());
                lock (Gate) File.AppendAllText(ApiKeyStore.PathFor(LogFile), line + Environment.NewLine);
            }
            catch (Exception)
            {
                // Nowhere left to report a failure to log.
            }
        }
    }
}
