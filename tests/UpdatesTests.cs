/*
 * A one-shot HTTP server on a loopback port is set as the default web proxy, so the update check's
 * catalog request reaches it; the server records the request line, answers with a catalog at
 * version 0.0.1 and closes. The second test calls the private CompareVersions both on the static
 * Updates class, passing the Type so the call has no target, and on an AutoUpdater form, with the
 * same expectations.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DaisyToMp3.Tests
{
    /// <summary>
    /// La comprobación de actualizaciones pide el catálogo a su dirección fija (aquí por un proxy
    /// local que lo sirve) y, sin versión nueva, no muestra nada y borra el catálogo descargado.
    /// </summary>
    public class UpdatesTests
    {
        [Fact]
        public void SinVersionNuevaPideElCatalogoYNoDejaNada()
        {
            Entorno.Prepara();
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the proxy is built.
            TcpListener servidor = new TcpListener(IPAddress.Loopback, 0);
            servidor.Start();
            string peticion = null;
            Thread hilo = new Thread(() =>
            {
                using (TcpClient cliente = servidor.AcceptTcpClient())
                using (NetworkStream ns = cliente.GetStream())
                {
                    StreamReader sr = new StreamReader(ns);
                    peticion = sr.ReadLine();
                    // Reads header lines up to the blank line that ends the request head before
                    // replying.
                    while (!string.IsNullOrEmpty(sr.ReadLine())) { }
                    byte[] cuerpo = Encoding.UTF8.GetBytes("<catalog><current><version>0.0.1</version></current></catalog>");
                    byte[] cabecera = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: " + cuerpo.Length + "\r\n\r\n");
                    ns.Write(cabecera, 0, cabecera.Length);
                    ns.Write(cuerpo, 0, cuerpo.Length);
                }
            });
            hilo.Start();
            IWebProxy anterior = WebRequest.DefaultWebProxy;
            // Through a proxy the client puts the absolute URL in the request line, which is what
            // the assertion below compares.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", ((IPEndPoint)servidor.LocalEndpoint).Port);
            try
            {
                Updates.CheckUpdates(false, null);
            }
            finally
            {
                WebRequest.DefaultWebProxy = anterior;
                servidor.Stop();
            }
            // Joining makes the thread's write to peticion visible before it is checked.
            hilo.Join();
            Assert.Equal("GET http://www.priverex.example/DaisyConverter.xml HTTP/1.1", peticion);
            Assert.Empty(Directory.GetFiles(Application.StartupPath, "????????-????-????-????-????????????.xml"));
        }

        [Fact]
        public void LasVersionesSeComparanParteAParteEnLosDosProgramas()
        {
            AutoUpdater.FrmPrincipal actualizador = new AutoUpdater.FrmPrincipal("2.0.0", "DaisyConverter", Path.GetTempPath(), 0, null, null);
            foreach (object comparador in new object[] { typeof(Updates), actualizador })
            {
                // Expects true when the first version is older; 2 against 10 giving true shows
                // each part is compared as a number, not as text.
                Assert.Equal(true, Entorno.Llama(comparador, "CompareVersions", "2.0.0", "10.0.0"));
                Assert.Equal(true, Entorno.Llama(comparador, "CompareVersions", "2.9.0", "2.10.0"));
                Assert.Equal(false, Entorno.Llama(comparador, "CompareVersions", "2.10.0", "2.9.0"));
                Assert.Equal(false, Entorno.Llama(comparador, "CompareVersions", "2.0.0", "2.0"));
            }
            actualizador.Dispose();
        }
    }
}
