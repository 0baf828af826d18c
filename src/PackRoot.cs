using System.IO;

namespace LormeLio.Packaging
{
    /// <summary>
    /// Layout of the pack: Kartoteka.exe in the root, the server in serwer/, the catalogue and logs
    /// in dane/.
    /// </summary>
    internal static class PackRoot
    {
        public static string DaneDir(string root)
        {
            return Path.Combine(root, "dane");
        }
    }
}
