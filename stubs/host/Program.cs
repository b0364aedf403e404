// Stand-in for the host program: creates the plug-in as IPluginSolucao, reads a request file into the host's
// request type and runs one job.  host.exe JOB [request.xml] [url] [certificate.pfx password]
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("uso: host.exe JOB [request.xml] [url] [certificado.pfx senha]");
                return 2;
            }
            try
            {
                Console.WriteLine(Executa(args));
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }

        public static string Executa(string[] args)
        {
            IPluginSolucao plugin = new plugins.plugin_govdigitalws_rtc();
            string resposta = "", producao = "", homologacao = "";
            plugin.RetornaURLs(ref producao, ref homologacao);
            string url = args.Length > 2 ? args[2] : homologacao;
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4], X509KeyStorageFlags.Exportable) : null;

            switch (args[0])
            {
                case "Versao": plugin.Versao(ref resposta); break;
                case "RetornaURLs": resposta = producao + Environment.NewLine + homologacao; break;
                case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta); break;
                case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta); break;
                case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta); break;
                default: throw new ArgumentException("JOB desconhecido: " + args[0]);
            }
            return resposta;
        }

        private static T Le<T>(string psArquivo)
        {
            using (StreamReader sr = new StreamReader(psArquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }
    }
}
