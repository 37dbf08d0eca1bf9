/*
 * Appends timestamped error lines to a text file, creating the folder first if needed.
 */
using System;
using System.Globalization;
using System.IO;

namespace LoggingErrorMessage
{
    public class LoggingErrorMessage
    {
        // Appends a dated line to <path><fileName without extension>.txt
        public static void WriteErrorLog(string path, string fileName, string functionName, string message)
        {
            Directory.CreateDirectory(path);
            // Invariant culture keeps the timestamp format the same whatever the machine's
            // culture.
            File.AppendAllText(Path.Combine(path, Path.GetFileNameWithoutExtension(fileName) + ".txt"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + functionName + ": " + message + Environment.NewLine);
        }
    }
}
