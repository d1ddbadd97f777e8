/*
 * Runs the install in one dialog. Once shown, Instalar creates the temp folder and asks Servidor
 * for the newest version, stopping early if the installed copy is at least that new. Otherwise it
 * downloads into the temp folder with Progresso driving the bar, compares the SHA-256, refuses
 * while the app is open, copies the file into the app folder and reads its version back. Every
 * step goes through Mostrar, which stores it in Passo; the single button reads Passo to choose
 * between opening the app, retrying, or closing, and closing cancels the token passed to Servidor.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DalreNor
{
    /// <summary>
    /// The installer's one window: a title, a detail line, a progress bar, one button and a link to
    /// the full installer. When shown it walks the steps of Passo in order.
    /// </summary>
    internal sealed class Janela : Form
    {
        internal readonly Label Titulo = new Label { Location = new Point(20, 20), Size = new Size(400, 24), Font = new Font(SystemFonts.DefaultFont.FontFamily, 11f, FontStyle.Bold) };
        internal readonly Label Detalhe = new Label { Location = new Point(20, 50), Size = new Size(400, 36) };
        /// <summary>
        /// A Maximum of 1000 lets Progresso fill the bar per mille rather than per cent.
        /// </summary>
        internal readonly ProgressBar Barra = new ProgressBar { Location = new Point(20, 92), Size = new Size(400, 20), Maximum = 1000 };
        internal readonly Button Botao = new Button { Location = new Point(280, 126), Size = new Size(140, 28) };
        internal readonly LinkLabel Link = new LinkLabel { Location = new Point(20, 132), Size = new Size(250, 20), Text = "Baixar o instalador completo" };
        /// <summary>
        /// Assigned only by Mostrar, so it always names the step last shown; the button handler and
        /// the tests read it.
        /// </summary>
        internal Passo Passo;

        /// <summary>Cancelled by the Cancelar button and by closing the window.</summary>
        CancellationTokenSource cancelar;

        public Janela()
        {
            Text = "Instalar NorsaRix";
            ClientSize = new Size(440, 170);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { Titulo, Detalhe, Barra, Botao, Link });
            // While a step is running the button reads Cancelar and falls into the last branch:
            // Close triggers OnFormClosing, which cancels the running Instalar.
            Botao.Click += async (_, e) =>
            {
                if (Passo == Passo.Pronto)
                {
                    Instalado.Abrir();
                    Close();
                }
                else if (Passo == Passo.Erro)
                {
                    // The retry skips Preparando because the temp folder was already created on
                    // the first run.
                    await Instalar(Passo.Verificando);
                }
                else
                {
                    Close();
                }
            };
            Link.LinkClicked += (_, e) =>
            {
                try
                {
                    Process.Start(Config.LinkCompleto);
                }
                catch (Exception ex)
                {
                    Registro.Escrever("abrir link: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// Instalar starts only after the window is visible, so each step is drawn as it happens.
        /// Its awaits resume through the UI synchronization context, which lets Mostrar and Pronto
        /// set control properties directly.
        /// </summary>
        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            await Instalar(Passo.Preparando);
        }

        /// <summary>
        /// cancelar is null until Instalar first runs, hence the null-conditional call.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The .part stays, so the next start resumes the download.
            cancelar?.Cancel();
            base.OnFormClosing(e);
        }

        /// <summary>Walks the steps from inicio (Preparando, or Verificando on a retry) to Pronto or Erro.</summary>
        async Task Instalar(Passo inicio)
        {
            // A fresh source each run, so a retry after an error does not start with a token that
            // was already cancelled.
            cancelar = new CancellationTokenSource();
            var token = cancelar.Token;
            Botao.Text = "Cancelar";
            try
            {
                if (inicio == Passo.Preparando)
                {
                    Mostrar(Passo.Preparando, "Preparando…", "");
                    Directory.CreateDirectory(Config.PastaTemp);
                }

                Mostrar(Passo.Verificando, "Procurando a versão mais nova…", "");
                var v = await Servidor.VersaoMaisNova(token);
                var instalada = Instalado.VersaoInstalada();
                // A version string that Version.Parse cannot read throws here and ends in the
                // generic catch below.
                if (instalada != null && Instalado.Normal(instalada) >= Instalado.Normal(Version.Parse(v.Numero)))
                {
                    Pronto("O NorsaRix já está atualizado.", instalada);
                    return;
                }

                Mostrar(Passo.Baixando, "Baixando o NorsaRix " + v.Numero + "…", "");
                var arquivo = Path.Combine(Config.PastaTemp, Config.Exe);
                await Servidor.Arquivo(v, arquivo, Progresso, token);

                Mostrar(Passo.Conferindo, "Conferindo o download…", "");
                // Hashing runs on the thread pool to keep the window responsive. The comparison is
                // a plain string compare, so the hash text must also match in letter case.
                if (await Task.Run(() => Servidor.Sha256(arquivo)) != v.Sha)
                {
                    File.Delete(arquivo);
                    throw new Falha("O download veio com defeito.", "Tente de novo para baixar outra vez.");
                }

                Mostrar(Passo.Instalando, "Instalando…", "");
                // The copy below happens only when this check finds the app closed.
                if (Instalado.Aberto())
                {
                    throw new Falha("O NorsaRix está aberto.", "Feche o NorsaRix e tente de novo.");
                }
                Directory.CreateDirectory(Config.PastaDoApp);
                File.Copy(arquivo, Config.ExeInstalado, true);
                var nova = Instalado.VersaoInstalada();
                if (nova == null)
                {
                    throw new Falha("Não foi possível instalar o NorsaRix.", "Tente de novo ou use o instalador completo.");
                }
                Pronto("O NorsaRix está instalado.", nova);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                Registro.Escrever("cancelado em " + Passo);
            }
            catch (Exception ex)
            {
                var falha = ex as Falha;
                // An exception that is not a Falha is logged in full and replaced by a generic
                // message.
                if (falha == null)
                {
                    Registro.Escrever("erro: " + ex);
                    falha = new Falha("Algo deu errado na instalação.", "Tente de novo ou use o instalador completo.");
                }
                Mostrar(Passo.Erro, falha.Message, falha.Detalhe);
                Registro.Escrever("falha: " + falha.Message + " " + falha.Detalhe);
                // The button handler maps this text's step, Erro, to Instalar(Passo.Verificando).
                Botao.Text = "Tentar de novo";
            }
        }

        void Pronto(string titulo, Version versao)
        {
            Mostrar(Passo.Pronto, titulo, "Versão " + versao + ".");
            Barra.Value = Barra.Maximum;
            Botao.Text = "Abrir o NorsaRix";
        }

        void Mostrar(Passo passo, string titulo, string detalhe)
        {
            // The tests search the log for these "passo: " lines and check their order, so
            // changing this text breaks them.
            Registro.Escrever("passo: " + passo);
            Passo = passo;
            Titulo.Text = titulo;
            Detalhe.Text = detalhe;
            // Resetting the style stops a marquee left over from the download, and each step
            // starts with an empty bar.
            Barra.Style = ProgressBarStyle.Continuous;
            Barra.Value = 0;
        }

        /// <summary>Follows Servidor.Arquivo: bytes read of total, or a text when both are -1.</summary>
        void Progresso(long lidos, long total, string texto)
        {
            if (texto != null)
            {
                Detalhe.Text = texto;
            }
            else if (total <= 0)
            {
                Barra.Style = ProgressBarStyle.Marquee;
            }
            else
            {
                Barra.Style = ProgressBarStyle.Continuous;
                // Multiplying before dividing keeps the integer result exact, and lidos is clamped
                // so the bar never passes Maximum. For example, lidos 5,242,880 of total
                // 10,485,760 gives 1000 * 5,242,880 / 10,485,760 = 500, and the detail reads 5.0
                // de 10.0 MB.
                Barra.Value = (int)(Barra.Maximum * Math.Min(lidos, total) / total);
                Detalhe.Text = string.Format("{0:0.0} de {1:0.0} MB", lidos / 1048576.0, total / 1048576.0);
            }
        }
    }
}
