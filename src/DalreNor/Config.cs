using System;
using System.IO;

namespace DalreNor
{
    /// <summary>
    /// Every path and URL the installer uses derives from these settings; the app folder is
    /// per-user under local app data, so installing needs no elevation.
    /// </summary>
    internal static class Config
    {
        /// <summary>The download server: NORSARIX_BASE when set, so a run can point at this machine.</summary>
        public static string Base => Environment.GetEnvironmentVariable("NORSARIX_BASE") ?? "https://norsarix.example";
        public const string App = "NorsaRix";
        public static bool AceitaHttp => Base.StartsWith("http://", StringComparison.OrdinalIgnoreCase);

        public static string Exe => App + ".exe";
        public static string PastaDoApp => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", App);
        public static string ExeInstalado => Path.Combine(PastaDoApp, Exe);
        public static string PastaTemp => Path.Combine(Path.GetTempPath(), "NorsaRix-Instalar");

        public static string LinkCompleto => Base + "/baixar/windows-completo";
    }
}
