/*
 * Talks to the download server in two steps. VersaoMaisNova asks the check endpoint for the newest
 * release and validates its number, link and hash into a Versao. Arquivo then streams that link
 * into a resumable .part file and renames it to the destination once complete, and Sha256 hashes a
 * file in the same lowercase hex form as Versao.Sha. Both steps retry transient failures with
 * growing delays and log each attempt, while a Falha is passed straight up without retrying.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace DalreNor
{
    internal sealed class Versao
    {
        public string Numero = "";
        public string Link = "";
        public string Sha = "";
        public long Tamanho;
    }

    internal sealed class Falha : Exception
    {
        /// <summary>
        /// Message holds the title and Detalhe the follow-up advice, both worded for the user.
        /// </summary>
        public readonly string Detalhe;
        public Falha(string titulo, string detalhe)
            : base(titulo)
        {
            Detalhe = detalhe;
        }
    }

    internal static class Servidor
    {
        /// <summary>
        /// Two shared clients: checks give up after 15 seconds, while downloads have no overall
        /// timeout because Arquivo enforces its own 30-second stall limit on each read.
        /// </summary>
        static readonly HttpClient Conferir = Criar(TimeSpan.FromSeconds(15));
        static readonly HttpClient Baixar = Criar(Timeout.InfiniteTimeSpan);

        static HttpClient Criar(TimeSpan limite)
        {
            // Decompression is off so the bytes counted and written are the same bytes that
            // Content-Length and the Range offset refer to.
            var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = DecompressionMethods.None });
            h.Timeout = limite;
            h.DefaultRequestHeaders.UserAgent.ParseAdd("NorsaRix-Instalar/1.0");
            return h;
        }

        public static async Task<Versao> VersaoMaisNova(CancellationToken cancelar)
        {
            // Up to three attempts, waiting 1.5 s and then 3 s between them; after the third
            // failure a connection Falha is thrown.
            for (var tentativa = 1; tentativa <= 3; tentativa++)
            {
                try
                {
                    // The request always reports version 0.0.0 instead of the installed one.
                    const string pedido = "{\"platform\":\"windows\",\"current_version\":\"0.0.0\",\"instalador\":\"pequeno\"}";
                    using (var conteudo = new StringContent(pedido, Encoding.UTF8, "application/json"))
                    using (var resp = await Conferir.PostAsync(Config.Base + "/api/apps/check", conteudo, cancelar))
                    {
                        var corpo = await resp.Content.ReadAsStringAsync();
                        if (!resp.IsSuccessStatusCode)
                        {
                            throw new HttpRequestException("HTTP " + (int)resp.StatusCode);
                        }
                        var dados = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(corpo);
                        // Only a boolean true under "ok" counts as success; a missing key, false
                        // or the string "true" each end in a Falha that is not retried.
                        if (dados == null || !dados.TryGetValue("ok", out var ok) || !(ok is true))
                        {
                            throw new Falha("O servidor não tem uma versão disponível agora.", "Tente de novo em alguns minutos.");
                        }
                        var v = new Versao();
                        v.Numero = Convert.ToString(dados.ContainsKey("latest_version") ? dados["latest_version"] : "");
                        v.Link = Convert.ToString(dados.ContainsKey("download_url") ? dados["download_url"] : "");
                        v.Sha = Convert.ToString(dados.ContainsKey("sha256") ? dados["sha256"] : "").Trim().ToLowerInvariant();
                        // A missing or null size becomes 0, which Arquivo treats as unknown when
                        // the server also sends no Content-Length.
                        v.Tamanho = dados.ContainsKey("file_size_bytes") && dados["file_size_bytes"] != null ? Convert.ToInt64(dados["file_size_bytes"]) : 0;

                        // Relative links are joined to Base, so "/files/app.exe" becomes Base +
                        // "/files/app.exe"; the test is only a prefix check, so any link starting
                        // with "http" is kept as is.
                        if (!v.Link.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            v.Link = Config.Base + v.Link;
                        }
                        // The version must parse and the hash must be exactly 64 hex digits after
                        // trimming and lowercasing before the link is even checked.
                        if (!Version.TryParse(v.Numero, out _) || v.Sha.Length != 64 || !v.Sha.All(Uri.IsHexDigit) || !LinkNosso(v.Link))
                        {
                            throw new Falha("O servidor respondeu de um jeito inesperado.", "Tente de novo ou use o instalador completo.");
                        }
                        return v;
                    }
                }
                catch (Falha)
                {
                    throw;
                }
                catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
                {
                    // Rethrown only when the caller cancelled; a timeout from the 15-second client
                    // also arrives as a cancellation but falls through to the retry.
                    throw;
                }
                catch (Exception ex)
                {
                    Registro.Escrever("conferir versao, tentativa " + tentativa + ": " + ex.Message);
                    if (tentativa < 3)
                    {
                        await Task.Delay(1500 * tentativa, cancelar);
                    }
                }
            }
            throw new Falha("Não foi possível conectar ao servidor.", "Confira a internet e tente de novo.");
        }

        /// <summary>
        /// Accepts only absolute URLs on Base's host, using https unless Base itself is http.
        /// </summary>
        static bool LinkNosso(string link)
        {
            if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            {
                return false;
            }
            var raiz = new Uri(Config.Base);
            return string.Equals(uri.Host, raiz.Host, StringComparison.OrdinalIgnoreCase)
                && uri.Scheme == (Config.AceitaHttp ? Uri.UriSchemeHttp : Uri.UriSchemeHttps);
        }

        public static async Task Arquivo(Versao v, string destino, Action<long, long, string> progresso, CancellationToken cancelar)
        {
            // The .part file is kept across failed attempts, so each attempt resumes from its
            // current length; only a finished download is renamed to destino.
            var parcial = destino + ".part";
            // The loop has no bound here: the fifth failing attempt throws from the catch, after
            // waits of 2, 4, 6 and 8 seconds.
            for (var tentativa = 1; ; tentativa++)
            {
                try
                {
                    long ja = File.Exists(parcial) ? new FileInfo(parcial).Length : 0;
                    using (var pedido = new HttpRequestMessage(HttpMethod.Get, v.Link))
                    {
                        if (ja > 0)
                        {
                            pedido.Headers.Range = new RangeHeaderValue(ja, null);
                        }
                        using (var resp = await Baixar.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelar))
                        {
                            // 416: o que já baixou é maior do que o arquivo do servidor, recomeça do zero
                            if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                            {
                                File.Delete(parcial);
                                throw new IOException("faixa invalida, recomecando");
                            }
                            resp.EnsureSuccessStatusCode();
                            // A server that ignores Range answers 200 with the whole file, so the
                            // offset drops to 0 and FileMode.Create below truncates the old .part.
                            if (resp.StatusCode != HttpStatusCode.PartialContent)
                            {
                                ja = 0;
                            }
                            var total = resp.Content.Headers.ContentLength ?? -1;
                            // The Content-Length of a 206 covers only the remainder, so the
                            // resumed offset is added: 40 MB on disk plus 60 MB remaining gives
                            // 100 MB. With no length, the size from the version check is used.
                            total = total >= 0 ? ja + total : v.Tamanho;
                            using (var origem = await resp.Content.ReadAsStreamAsync())
                            using (var arq = new FileStream(parcial, ja > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                var buffer = new byte[81920];
                                long lidos = ja;
                                // Progress goes out at the start, at most every 120 ms while
                                // reading, and once more at the end.
                                progresso(lidos, total, null);
                                var ultimo = Stopwatch.StartNew();
                                for (;;)
                                {
                                    // Task.Delay de 30 s derruba a conexão caso a rede simplesmente pare de mandar dados
                                    int n;
                                    using (var parado = CancellationTokenSource.CreateLinkedTokenSource(cancelar))
                                    {
                                        parado.CancelAfter(TimeSpan.FromSeconds(30));
                                        var leitura = origem.ReadAsync(buffer, 0, buffer.Length, parado.Token);
                                        // The delay never finishes on its own and completes only
                                        // when parado is cancelled, by the 30-second CancelAfter
                                        // or by the caller; if it wins the race, the read stalled.
                                        if (await Task.WhenAny(leitura, Task.Delay(Timeout.Infinite, parado.Token)) != leitura)
                                        {
                                            // A cancellation by the caller is reported as such;
                                            // otherwise the stall becomes an IOException and is
                                            // retried.
                                            cancelar.ThrowIfCancellationRequested();
                                            throw new IOException("30 s sem receber dados");
                                        }
                                        n = await leitura;
                                    }
                                    if (n == 0)
                                    {
                                        break;
                                    }
                                    await arq.WriteAsync(buffer, 0, n, cancelar);
                                    lidos += n;
                                    if (ultimo.ElapsedMilliseconds > 120)
                                    {
                                        ultimo.Restart();
                                        progresso(lidos, total, null);
                                    }
                                }
                                progresso(lidos, total, null);
                                // Conexão cortada não lança exceção ao copiar o stream, só termina antes do tempo.
                                // Sem esta conferência o `.part` viraria o instalador pela metade.
                                if (total > 0 && lidos < total)
                                {
                                    throw new IOException("download incompleto (" + lidos + " de " + total + ")");
                                }
                            }
                        }
                    }
                    // File.Move does not overwrite, so any older file at destino is deleted first.
                    if (File.Exists(destino))
                    {
                        File.Delete(destino);
                    }
                    File.Move(parcial, destino);
                    return;
                }
                catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
                {
                    throw;
                }
                catch (IOException ex) when (EspacoAcabou(ex))
                {
                    // Disk-space errors are not retried, since another attempt would fail the same
                    // way.
                    throw new Falha("Falta espaço no disco.", "Libere uns 500 MB e tente de novo.");
                }
                catch (Exception ex)
                {
                    Registro.Escrever("download, tentativa " + tentativa + ": " + ex.Message);
                    if (tentativa >= 5)
                    {
                        throw new Falha("O download não terminou.", "A conexão caiu várias vezes. Confira a internet e tente de novo.");
                    }
                    var espera = 2000 * tentativa;
                    // The wait grows by 2 seconds per attempt, and progress receives -1 counts
                    // with a status message naming the next attempt number.
                    progresso(-1, -1, "A conexão caiu. Tentando de novo (" + (tentativa + 1) + " de 5)…");
                    await Task.Delay(espera, cancelar);
                }
            }
        }

        static bool EspacoAcabou(IOException e)
        {
            // The low 16 bits of the exception's HRESULT hold the Windows error code, which is
            // compared with the two codes treated here as running out of space.
            var codigo = Marshal.GetHRForException(e) & 0xFFFF;
            return codigo == 112 || codigo == 39;
        }

        public static string Sha256(string arquivo)
        {
            using (var hash = SHA256.Create())
            using (var fluxo = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
            {
                // The digest is written as lowercase hex with no dashes, the form Versao.Sha is
                // normalized to.
                return BitConverter.ToString(hash.ComputeHash(fluxo)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
