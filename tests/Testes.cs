using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DalreNor
{
    /// <summary>
    /// The jobs of the installer against the server stand-in on 127.0.0.1, with the data folder
    /// (XDG_DATA_HOME) in a temporary folder. The window runs as Program runs it, on its own UI thread.
    /// </summary>
    public sealed class Testes : IDisposable
    {
        static readonly string Saida = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string App = Path.Combine(Saida, "NorsaRix.exe");
        static readonly string Baixado = Path.Combine(Config.PastaTemp, Config.Exe);
        static readonly string Log = Path.Combine(Config.PastaTemp, "instalar.log");

        /// <summary>
        /// A GUID makes every test instance's folder unique.
        /// </summary>
        readonly string pasta = Path.Combine(Path.GetTempPath(), "dalrenor-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> processos = new List<Process>();
        readonly List<HttpListener> ouvintes = new List<HttpListener>();
        readonly List<Janela> janelas = new List<Janela>();

        public Testes()
        {
            Directory.CreateDirectory(pasta);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", pasta);
            // Removes the .part and log left by an earlier test; the log line counts and the .part
            // checks rely on this.
            if (Directory.Exists(Config.PastaTemp))
            {
                Directory.Delete(Config.PastaTemp, true);
            }
        }

        public void Dispose()
        {
            // Windows live on the Ui thread, so they are closed through Invoke. Tests whose window
            // already closed itself clear this list first, because Invoke on a disposed control
            // throws.
            janelas.ForEach(j => j.Invoke((Action)j.Close));
            processos.ForEach(p => { if (!p.HasExited) p.Kill(); });
            ouvintes.ForEach(o => o.Close());
            // Cleared so a later test does not reach a listener that is already closed.
            Environment.SetEnvironmentVariable("NORSARIX_BASE", null);
            Directory.Delete(pasta, true);
        }

        [Fact]
        public void Inicio_registra_e_instala_do_zero()
        {
            IniciarServidor(PortaLivre());
            // Runs the installer as a separate process, so only its log shows what happened.
            // IndexOf takes each step's first line, and the list must already be sorted.
            Iniciar("mono", "\"" + Path.Combine(Saida, "NorsaRix-Instalar.exe") + "\"");
            Esperar(() => File.Exists(Log) && File.ReadAllText(Log).Contains("passo: Pronto"));

            var log = File.ReadAllText(Log);
            Assert.Contains("---- Instalar NorsaRix", log);
            var posicoes = new[] { "Preparando", "Verificando", "Baixando", "Conferindo", "Instalando", "Pronto" }
                .Select(p => log.IndexOf("passo: " + p, StringComparison.Ordinal)).ToList();
            Assert.DoesNotContain(-1, posicoes);
            Assert.Equal(posicoes.OrderBy(p => p), posicoes);
            Assert.Equal(new Version(2, 4, 1), Instalado.VersaoInstalada());
        }

        [Fact]
        public void Ja_atualizado_vai_direto_ao_pronto()
        {
            var janela = JaInstalado();
            Assert.Equal("O NorsaRix já está atualizado.", Na(janela, () => janela.Titulo.Text));
            Assert.DoesNotContain("passo: Baixando", File.ReadAllText(Log));
            Assert.False(File.Exists(Baixado) || File.Exists(Baixado + ".part"));
        }

        [Fact]
        public void Pronto_abre_o_app_e_fecha()
        {
            var janela = JaInstalado();
            Assert.Equal("Abrir o NorsaRix", Na(janela, () => janela.Botao.Text));
            janela.Invoke((Action)janela.Botao.PerformClick);
            Esperar(() => janela.IsDisposed);
            janelas.Clear();
            // explorer.exe is not here: the failure is logged.
            Assert.Contains("abrir app:", File.ReadAllText(Log));
        }

        [Fact]
        public async Task Resposta_invalida_e_Falha_sem_repetir()
        {
            // Three bad answers to the check: ok false, a download_url on another host, and a
            // version that is not a number. Each must give a Falha after exactly one request,
            // unlike connection failures, which are tried three times.
            var respostas = new[]
            {
                "{\"ok\":false}",
                "{\"ok\":true,\"latest_version\":\"2.4.1\",\"download_url\":\"http://outro.example/a\",\"sha256\":\"" + new string('a', 64) + "\"}",
                "{\"ok\":true,\"latest_version\":\"x\",\"download_url\":\"/a\",\"sha256\":\"" + new string('a', 64) + "\"}",
            };
            foreach (var resposta in respostas)
            {
                var pedidos = 0;
                // Each pass opens a new listener, and Ouvir points NORSARIX_BASE at it.
                Ouvir(c =>
                {
                    pedidos++;
                    Responder(c, Encoding.UTF8.GetBytes(resposta));
                });
                await Assert.ThrowsAsync<Falha>(() => Servidor.VersaoMaisNova(CancellationToken.None));
                Assert.Equal(1, pedidos);
            }
        }

        [Fact]
        public void Part_e_retomado_ou_recomecado()
        {
            var bytes = File.ReadAllBytes(App);
            IniciarServidor(PortaLivre());
            Directory.CreateDirectory(Config.PastaTemp);

            // The start of the file: a range request brings the rest (206, appended).
            File.WriteAllBytes(Baixado + ".part", bytes.Take(1000).ToArray());
            Assert.Equal(Passo.Pronto, Fim(MostrarJanela()));
            Assert.Equal(bytes, File.ReadAllBytes(Config.ExeInstalado));

            // Longer than the file: 416, started again.
            File.Delete(Config.ExeInstalado);
            // The installed copy was just removed so this run downloads again instead of stopping
            // at "já está atualizado".
            File.WriteAllBytes(Baixado + ".part", new byte[bytes.Length + 10]);
            Assert.Equal(Passo.Pronto, Fim(MostrarJanela()));
            Assert.Equal(bytes, File.ReadAllBytes(Config.ExeInstalado));
        }

        [Fact]
        public void Transferencia_cortada_e_repetida()
        {
            ServidorQueCorta();
            var janela = MostrarJanela();
            Assert.Equal(Passo.Pronto, Fim(janela));
            // The retry was answered 200 with the whole file: the .part was written again, not appended.
            Assert.Equal(File.ReadAllBytes(App), File.ReadAllBytes(Config.ExeInstalado));
            Assert.Contains("download, tentativa 1", File.ReadAllText(Log));
        }

        [Fact]
        public void Sha_diferente_vai_para_erro_e_apaga()
        {
            IniciarServidor(PortaLivre());
            Directory.CreateDirectory(Config.PastaTemp);
            // Zeros stand in for the first 1000 bytes. The range request appends the real rest, so
            // the length matches but the hash does not.
            File.WriteAllBytes(Baixado + ".part", new byte[1000]);
            var janela = MostrarJanela();
            Assert.Equal(Passo.Erro, Fim(janela));
            Assert.Equal("O download veio com defeito.", Na(janela, () => janela.Titulo.Text));
            Assert.False(File.Exists(Baixado) || File.Exists(Config.ExeInstalado));
        }

        [Fact]
        public void App_aberto_vai_para_erro()
        {
            var falso = Path.Combine(pasta, "NorsaRix");
            // A copy of sleep named NorsaRix keeps running for 60 s, which makes Instalado.Aberto
            // report the app as open.
            File.Copy("/bin/sleep", falso);
            Iniciar(falso, "60");
            IniciarServidor(PortaLivre());
            var janela = MostrarJanela();
            Assert.Equal(Passo.Erro, Fim(janela));
            Assert.Equal("O NorsaRix está aberto.", Na(janela, () => janela.Titulo.Text));
            Assert.False(File.Exists(Config.ExeInstalado));
        }

        [Fact]
        public void Erro_mostra_a_falha_e_tenta_de_novo()
        {
            // Nothing listens on the port yet: three tries, then the error screen.
            var porta = PortaLivre();
            // Points the installer at a port that was free a moment ago and still has no listener.
            Environment.SetEnvironmentVariable("NORSARIX_BASE", "http://127.0.0.1:" + porta);
            var janela = MostrarJanela();
            Assert.Equal(Passo.Erro, Fim(janela));
            Assert.Equal("Não foi possível conectar ao servidor.", Na(janela, () => janela.Titulo.Text));
            Assert.Equal("Confira a internet e tente de novo.", Na(janela, () => janela.Detalhe.Text));
            Assert.Contains("conferir versao, tentativa 3", File.ReadAllText(Log));

            IniciarServidor(porta);
            Assert.Equal("Tentar de novo", Na(janela, () => janela.Botao.Text));
            janela.Invoke((Action)janela.Botao.PerformClick);
            Assert.Equal(Passo.Pronto, Fim(janela));
            Assert.Equal(new Version(2, 4, 1), Instalado.VersaoInstalada());
        }

        [Fact]
        public void Cancelar_fecha_e_guarda_o_part()
        {
            var metade = ServidorQueCorta();
            var janela = MostrarJanela();
            // Waits until the installer reports the dropped connection, between the cut transfer
            // and its retry, then presses Cancelar.
            Esperar(() => Na(janela, () => janela.Detalhe.Text).StartsWith("A conexão caiu"));
            Assert.Equal("Cancelar", Na(janela, () => janela.Botao.Text));
            janela.Invoke((Action)janela.Botao.PerformClick);
            Esperar(() => janela.IsDisposed);
            janelas.Clear();
            // Gives a retry that was still running time to touch the .part. The .part must keep
            // exactly the half the cut transfer wrote.
            Thread.Sleep(2500);
            Assert.Equal(metade, new FileInfo(Baixado + ".part").Length);
            Assert.False(File.Exists(Config.ExeInstalado));
        }

        [Fact]
        public void Registro_acrescenta_e_recomeca_depois_de_200_KB()
        {
            Registro.Escrever("um");
            Registro.Escrever("dois");
            // Two writes to the log that the constructor removed give two lines.
            Assert.Equal(2, File.ReadAllLines(Log).Length);

            // 200 × 1024 'x' plus a newline is 204,801 bytes, over the limit, so the next write
            // starts the file over with one line.
            File.WriteAllText(Log, new string('x', 200 * 1024) + "\n");
            Registro.Escrever("tres");
            Assert.EndsWith("  tres", File.ReadAllLines(Log).Single());
        }

        /// <summary>The app already installed, at the server's version; the window at its last step.</summary>
        Janela JaInstalado()
        {
            Directory.CreateDirectory(Config.PastaDoApp);
            File.Copy(App, Config.ExeInstalado);
            IniciarServidor(PortaLivre());
            var janela = MostrarJanela();
            Assert.Equal(Passo.Pronto, Fim(janela));
            return janela;
        }

        /// <summary>
        /// A server of the test's own: the check answers with the stand-in app; the first download
        /// is cut halfway, the later ones ignore the range and send the whole file. Returns the half.
        /// </summary>
        int ServidorQueCorta()
        {
            var bytes = File.ReadAllBytes(App);
            // The hash comes from Servidor.Sha256, the same function the installer uses to check
            // the download.
            var json = "{\"ok\":true,\"latest_version\":\"2.4.1\",\"download_url\":\"/app\",\"sha256\":\"" +
                       Servidor.Sha256(App) + "\",\"file_size_bytes\":" + bytes.Length + "}";
            // Only the listener's task touches this flag, one request at a time, so the first GET
            // is the one that gets cut.
            var cortou = false;
            Ouvir(c =>
            {
                if (c.Request.HttpMethod == "POST")
                {
                    Responder(c, Encoding.UTF8.GetBytes(json));
                }
                else if (cortou)
                {
                    Responder(c, bytes);
                }
                else
                {
                    cortou = true;
                    // Announces the full length but writes half and aborts, so the client sees a
                    // truncated body.
                    c.Response.ContentLength64 = bytes.Length;
                    c.Response.OutputStream.Write(bytes, 0, bytes.Length / 2);
                    c.Response.OutputStream.Flush();
                    c.Response.Abort();
                }
            });
            return bytes.Length / 2;
        }

        void Ouvir(Action<HttpListenerContext> responder)
        {
            // The loop below serves requests one at a time on a pool task until Dispose closes the
            // listener.
            var porta = PortaLivre();
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + porta + "/");
            ouvinte.Start();
            ouvintes.Add(ouvinte);
            Environment.SetEnvironmentVariable("NORSARIX_BASE", "http://127.0.0.1:" + porta);
            Task.Run(() =>
            {
                while (ouvinte.IsListening)
                {
                    responder(ouvinte.GetContext());
                }
            });
        }

        static void Responder(HttpListenerContext c, byte[] corpo)
        {
            // Content-Length is set before the body is written; Close ends the response.
            c.Response.ContentLength64 = corpo.Length;
            c.Response.OutputStream.Write(corpo, 0, corpo.Length);
            c.Response.Close();
        }

        /// <summary>Starts the server stand-in with the stand-in app and points the installer at it.</summary>
        void IniciarServidor(int porta)
        {
            Iniciar("mono", "\"" + Path.Combine(Saida, "Servidor.exe") + "\" " + porta + " \"" + App + "\"").StandardOutput.ReadLine();
            Environment.SetEnvironmentVariable("NORSARIX_BASE", "http://127.0.0.1:" + porta);
        }

        Process Iniciar(string exe, string argumentos)
        {
            // UseShellExecute must be false to redirect standard output.
            var p = Process.Start(new ProcessStartInfo(exe, argumentos) { UseShellExecute = false, RedirectStandardOutput = true });
            processos.Add(p);
            return p;
        }

        static int PortaLivre()
        {
            // Port 0 makes the system pick a free port, which is released at once so the server or
            // listener can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            var porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return porta;
        }

        /// <summary>One UI thread for every window: under Mono, awaits resume on the first one.</summary>
        static readonly Control Ui = CriarUi();

        static Control CriarUi()
        {
            // The thread creates a Control so its handle exists and Invoke can post to it, signals
            // pronto, then runs a message loop with no form. Waiting on pronto keeps the field
            // from being returned before Invoke works. As a background thread it does not keep the
            // test process alive.
            Control ui = null;
            var pronto = new ManualResetEventSlim();
            var laco = new Thread(() =>
            {
                ui = new Control();
                ui.CreateControl();
                pronto.Set();
                Application.Run();
            });
            laco.SetApartmentState(ApartmentState.STA);
            laco.IsBackground = true;
            laco.Start();
            pronto.Wait();
            return ui;
        }

        /// <summary>Shows a Janela on the UI thread, as Program does.</summary>
        Janela MostrarJanela()
        {
            // Creating and showing the window inside Invoke ties it to the Ui thread's loop. Show
            // returns at once, and OnShown starts Instalar there.
            var janela = (Janela)Ui.Invoke((Func<Janela>)(() =>
            {
                var nova = new Janela();
                nova.Show();
                return nova;
            }));
            janelas.Add(janela);
            return janela;
        }

        /// <summary>Waits for the last step the window reaches, Pronto or Erro.</summary>
        static Passo Fim(Janela janela)
        {
            // Relies on Pronto and Erro ordering after every other step in Passo.
            Esperar(() => Na(janela, () => janela.Passo) >= Passo.Pronto);
            return Na(janela, () => janela.Passo);
        }

        /// <summary>
        /// Runs the read on the window's thread and casts the boxed result back.
        /// </summary>
        static T Na<T>(Janela janela, Func<T> ler) => (T)janela.Invoke(ler);

        static void Esperar(Func<bool> condicao)
        {
            // Polls every 100 ms; after 60 s the assertion throws and fails the test.
            var limite = DateTime.Now.AddSeconds(60);
            while (!condicao())
            {
                Assert.True(DateTime.Now < limite, "nothing changed in 60 s");
                Thread.Sleep(100);
            }
        }
    }
}
