/*
 * Runs the installer as a single instance: a named mutex shows whether a copy is already running,
 * and if so that copy's window is restored and brought forward and this process exits. The first
 * instance enables visual styles, sends UI-thread and unhandled exceptions to Registro.Escrever,
 * logs a header with the Windows version, and runs Janela until it closes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DalreNor
{
    /// <summary>
    /// Ponto de entrada do instalador: garante uma unica janela aberta e
    /// registra os erros que escaparem.
    /// </summary>
    internal static class Program
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [STAThread]
        private static void Main()
        {
            // The mutex is held until Application.Run returns; novo is false when the name already
            // exists, which sends this launch down the hand-off path.
            using (new Mutex(initiallyOwned: true, @"Local\NorsaRix-Instalar", out bool novo))
            {
                if (!novo)
                {
                    // Ja tem uma janela aberta: traz a janela atual para
                    // frente em vez de abrir outra.
                    try
                    {
                        Process proprio = Process.GetCurrentProcess();
                        // Matches by process name, skipping this process and any process without a
                        // main window handle.
                        Process anterior = Process.GetProcessesByName(proprio.ProcessName)
                            .FirstOrDefault(p => p.Id != proprio.Id && p.MainWindowHandle != IntPtr.Zero);
                        if (anterior != null)
                        {
                            ShowWindow(anterior.MainWindowHandle, 9); /* SW_RESTORE */
                            SetForegroundWindow(anterior.MainWindowHandle);
                        }
                    }
                    catch { }
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // Both handlers are attached before Application.Run, so errors raised from Janela
                // reach the log.
                Application.ThreadException += (_, b) => Registro.Escrever("erro na tela: " + b.Exception);
                AppDomain.CurrentDomain.UnhandledException +=
                    (_, b) => Registro.Escrever("erro grave: " + b.ExceptionObject);

                Registro.Escrever("---- Instalar NorsaRix (Windows " +
                                  Environment.OSVersion.Version + ")");

                Application.Run(new Janela());
            }
        }
    }
}
