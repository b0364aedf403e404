// Test helper: a temporary working folder with the sample configurador.xml, the municipal stand-in on a free
// loopback port, and the jobs run as the host runs them.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Xml;
using prefeitura;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// Each test creates one Ambiente in a using block. The constructor moves the process into a
    /// new temp folder, so every relative path (configurador.xml, requisicao.xml, lotes,
    /// xmlprefeitura, nfse.log) resolves there. Dispose moves back. The current directory is shared
    /// by the whole process, which is why test parallelization is disabled for the assembly.
    /// </summary>
    public sealed class Ambiente : IDisposable
    {
        public const string CNPJ = "11222333000181";
        public readonly string Url;
        private readonly ServicoPrefeitura prefeitura;
        /// <summary>
        /// Read when the field is initialized, which happens before the constructor changes
        /// directory, so Dispose can return to the original folder.
        /// </summary>
        private readonly string gsPastaAnterior = Directory.GetCurrentDirectory();

        public Ambiente()
        {
            string lsPasta = Path.Combine(Path.GetTempPath(), "govdigital-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lsPasta);
            Directory.SetCurrentDirectory(lsPasta);
            File.WriteAllText("configurador.xml", Exemplo("configurador.xml"));

            // Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
            // straight after reading the port, so ServicoPrefeitura can bind that same port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
            livre.Stop();
            prefeitura = new ServicoPrefeitura(Url);
            prefeitura.Inicia();
        }

        /// <summary>
        /// trocas is read in pairs of (search, replacement), applied in order with string.Replace,
        /// so every occurrence changes. For example, ("&lt;Numero&gt;1&lt;", "&lt;Numero&gt;9&lt;")
        /// rewrites each exact value 1. An even count is expected.
        /// </summary>
        public static string Exemplo(string psNome, params string[] trocas)
        {
            string lsXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "exemplos", psNome));
            for (int i = 0; i < trocas.Length; i += 2) lsXml = lsXml.Replace(trocas[i], trocas[i + 1]);
            return lsXml;
        }

        /// <summary>
        /// With pbAssina, the teste.pfx path and "teste" are added after the URL. The host's return
        /// value is the response XML.
        /// </summary>
        public string Executa(string psJob, string psRequisicao, bool pbAssina = false)
        {
            File.WriteAllText("requisicao.xml", psRequisicao);
            string lsCertificado = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx");
            return host.Program.Executa(pbAssina ? new[] { psJob, "requisicao.xml", Url, lsCertificado, "teste" } : new[] { psJob, "requisicao.xml", Url });
        }

        /// <summary>
        /// Only the first Prestador element is changed, and a missing child is created. The value
        /// persists for later Executa calls in the same Ambiente, so tests that change it run in
        /// order.
        /// </summary>
        public void Parametro(string psNome, string psValor)
        {
            XmlDocument configurador = new XmlDocument();
            configurador.Load("configurador.xml");
            XmlElement prestador = (XmlElement)configurador.GetElementsByTagName("Prestador")[0];
            if (prestador[psNome] == null) prestador.AppendChild(configurador.CreateElement(psNome));
            prestador[psNome].InnerText = psValor;
            configurador.Save("configurador.xml");
        }

        public static string Lote(string psNome)
        {
            return File.ReadAllText(Path.Combine("lotes", CNPJ + "." + psNome));
        }

        /// <summary>
        /// The "*" namespace matches the local name in any namespace. Out-of-range XmlNodeList
        /// indexing yields null, so a missing element returns null.
        /// </summary>
        public static string Valor(string psXml, string psNome)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(psXml);
            XmlNode no = doc.GetElementsByTagName(psNome, "*")[0];
            return no == null ? null : no.InnerText;
        }

        /// <summary>
        /// Stops the local service before restoring the directory. The temp folder is left on disk.
        /// </summary>
        public void Dispose()
        {
            prefeitura.Para();
            Directory.SetCurrentDirectory(gsPastaAnterior);
        }
    }
}
