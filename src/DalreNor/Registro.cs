using System;
using System.IO;
using System.Text;

namespace DalreNor
{
    /// <summary>
    /// Appends timestamped lines to a log in the installer's temp folder, one writer at a time
    /// under a lock, and never lets a logging failure reach the caller.
    /// </summary>
    internal static class Registro
    {
        static readonly object Trava = new object();

        public static void Escrever(string texto)
        {
            try
            {
                lock (Trava)
                {
                    Directory.CreateDirectory(Config.PastaTemp);
                    var caminho = Path.Combine(Config.PastaTemp, "instalar.log");
                    // Once the log passes 200 KB it is deleted and started over, so it stays near
                    // that size.
                    if (File.Exists(caminho) && new FileInfo(caminho).Length > 200 * 1024)
                    {
                        File.Delete(caminho);
                    }
                    File.AppendAllText(caminho, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + texto + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }
}
