using System;
using System.IO;
using LormeLio.Packaging;

namespace LormeLio
{
    /// <summary>
    /// host-error.log in the dane folder of the pack root (the folder that holds Kartoteka.exe).
    /// </summary>
    internal static class HostLog
    {
        private static readonly object Gate = new();

        /// <summary>Appends one time-stamped line; safe from any thread, never throws.</summary>
        public static void Write(string line)
        {
            try
            {
                string dane = PackRoot.DaneDir(AppContext.BaseDirectory);
                lock (Gate)
                {
                    Directory.CreateDirectory(dane);
                    File.AppendAllText(
                        Path.Combine(dane, "host-error.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line + Environment.NewLine);
                }
            }
            catch
            { }
        }
    }
}
