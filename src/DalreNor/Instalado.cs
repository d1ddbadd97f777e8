/*
 * Inspects the per-user installed copy: it reads the executable's file version, checks whether a
 * process with the app's name is running, and launches the executable, logging launch failures
 * through Registro.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DalreNor
{
    internal static class Instalado
    {
        public static Version VersaoInstalada()
        {
            try
            {
                if (!File.Exists(Config.ExeInstalado))
                {
                    return null;
                }
                var info = FileVersionInfo.GetVersionInfo(Config.ExeInstalado);
                // A file that exists but has no parseable version yields 0.0 rather than null, so
                // callers can still tell an installed copy from an absent one.
                return Version.TryParse(info.FileVersion ?? "", out var v) ? v : new Version(0, 0);
            }
            catch
            {
                return null;
            }
        }

        public static bool Aberto()
        {
            try
            {
                return Process.GetProcessesByName(Config.App).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        public static void Abrir()
        {
            try
            {
                var explorer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                Process.Start(new ProcessStartInfo(explorer, "\"" + Config.ExeInstalado + "\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Registro.Escrever("abrir app: " + ex.Message);
            }
        }

        public static Version Normal(Version v)
        {
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
