using System.IO;
using LormeLio.Packaging;

namespace LormeLio
{
    internal static class SaveGuard
    {
        /// <summary>
        /// The server writes a save to kartoteka.json.tmp and then moves it over kartoteka.json,
        /// so a save is in progress while the .tmp file exists.
        /// </summary>
        public static bool SaveInProgress(string root)
        {
            return File.Exists(Path.Combine(PackRoot.DaneDir(root), "kartoteka.json.tmp"));
        }
    }
}
