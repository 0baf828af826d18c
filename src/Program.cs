/*
 * Starts the catalogue server, then runs the WPF application on a main window given its URL. If
 * the server fails to start, it shows an error box naming the log and exits.
 */
using System;
using System.IO;
using System.Windows;
using LormeLio.Packaging;

namespace LormeLio
{
    internal static class Program
    {
        /// <summary>
        /// WPF requires its UI thread to be STA.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            // The pack root is the folder that holds Kartoteka.exe.
            string root = AppContext.BaseDirectory;
            var server = new ServerHost(root);
            string url;
            try
            {
                url = server.Start();
            }
            catch (Exception ex)
            {
                HostLog.Write("start " + ex);
                string dane = PackRoot.DaneDir(root);
                System.Windows.MessageBox.Show(
                    "Nie udało się uruchomić serwera kartoteki.\n\n" + ex.Message +
                    "\n\nFolder kartoteki: " + dane + "\nLog: " + Path.Combine(dane, "host-error.log"),
                    "LormeLio",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                // Stop tolerates repeated calls, so disposing after a failed Start is harmless.
                server.Dispose();
                return;
            }
            new System.Windows.Application().Run(new MainWindow(url, root, server));
        }
    }
}
