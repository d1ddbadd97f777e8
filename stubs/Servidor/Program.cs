// Stand-in for the NorsaRix download server, to run and test the installer on this machine.
// `mono Servidor.exe <porta> <arquivo>` listens on http://127.0.0.1:<porta>/ until killed: it
// answers the version check with the FileVersion, SHA-256 and size of <arquivo>, and serves that
// file, honouring "Range: bytes=N-".
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Servidor
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var ouvinte = new HttpListener();
            ouvinte.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            ouvinte.Start();
            Console.WriteLine("ouvindo em http://127.0.0.1:" + args[0]);
            for (;;)
            {
                var contexto = ouvinte.GetContext();
                try
                {
                    Responder(contexto.Request, contexto.Response, args[1]);
                    contexto.Response.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                    contexto.Response.Abort();
                }
            }
        }

        static void Responder(HttpListenerRequest pedido, HttpListenerResponse resposta, string arquivo)
        {
            var caminho = pedido.Url.AbsolutePath;
            if (pedido.HttpMethod == "POST" && caminho == "/api/apps/check")
            {
                var bytes = File.ReadAllBytes(arquivo);
                string sha;
                using (var hash = SHA256.Create())
                {
                    sha = BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
                }
                var json = "{\"ok\":true,\"latest_version\":\"" + FileVersionInfo.GetVersionInfo(arquivo).FileVersion +
                           "\",\"download_url\":\"/baixar/windows/NorsaRix.exe\",\"sha256\":\"" + sha +
                           "\",\"file_size_bytes\":" + bytes.Length + "}";
                resposta.ContentType = "application/json";
                Escrever(resposta, Encoding.UTF8.GetBytes(json), 0);
            }
            else if (pedido.HttpMethod == "GET" && (caminho == "/baixar/windows/NorsaRix.exe" || caminho == "/baixar/windows-completo"))
            {
                var bytes = File.ReadAllBytes(arquivo);
                var faixa = pedido.Headers["Range"];
                var inicio = faixa == null ? 0 : long.Parse(faixa.Substring("bytes=".Length).TrimEnd('-'));
                resposta.ContentType = "application/octet-stream";
                if (faixa == null)
                {
                    Escrever(resposta, bytes, 0);
                }
                else if (inicio >= bytes.Length)
                {
                    resposta.StatusCode = 416;
                    resposta.AddHeader("Content-Range", "bytes */" + bytes.Length);
                }
                else
                {
                    resposta.StatusCode = 206;
                    resposta.AddHeader("Content-Range", "bytes " + inicio + "-" + (bytes.Length - 1) + "/" + bytes.Length);
                    Escrever(resposta, bytes, inicio);
                }
            }
            else
            {
                resposta.StatusCode = 404;
            }
        }

        static void Escrever(HttpListenerResponse resposta, byte[] bytes, long inicio)
        {
            resposta.ContentLength64 = bytes.Length - inicio;
            resposta.OutputStream.Write(bytes, (int)inicio, bytes.Length - (int)inicio);
        }
    }
}
