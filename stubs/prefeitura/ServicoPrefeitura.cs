// Stand-in for the municipal NFS-e web service (govdigital RTC): SOAP 1.1 over HttpListener on a loopback prefix.
// It keeps the NFS-e it issued in memory and computes every answer from the request; it does not check signatures.
//   prefeitura.exe [http://127.0.0.1:8090/]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;

namespace prefeitura
{
    public class ServicoPrefeitura
    {
        private const string ABRASF = "http://www.abrasf.org.br/nfse.xsd";

        private class Nota
        {
            public string Numero, Cnpj, NumeroRps, SerieRps, InfNfse;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Nota> notas = new List<Nota>();
        private int giProtocolo = 0;

        public ServicoPrefeitura(string psPrefixo)
        {
            listener.Prefixes.Add(psPrefixo);
        }

        public static void Main(string[] args)
        {
            string lsPrefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            new ServicoPrefeitura(lsPrefixo).Inicia();
            Console.WriteLine("prefeitura atendendo em " + lsPrefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = listener.GetContext(); }
                catch (Exception) { return; }

                string lsEnvelope;
                try
                {
                    string lsRequisicao = new StreamReader(contexto.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    lock (notas) lsEnvelope = Responde(lsRequisicao);
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    lsEnvelope = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                }
                byte[] dados = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + lsEnvelope + "</soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string psRequisicao)
        {
            XmlDocument envelope = new XmlDocument();
            envelope.LoadXml(psRequisicao);
            XmlElement operacao = null;
            foreach (XmlNode no in envelope.GetElementsByTagName("Body", "*")[0].ChildNodes)
                if (no is XmlElement) { operacao = (XmlElement)no; break; }
            string lsOperacao = operacao.LocalName.Replace("Request", "");

            XmlDocument dados = new XmlDocument();
            dados.LoadXml(Valor(operacao, "nfseDadosMsg"));

            string lsResposta;
            if (lsOperacao == "RecepcionarLoteRpsSincrono") lsResposta = RecepcionaLote(dados);
            else if (lsOperacao == "CancelarNfse") lsResposta = Cancela(dados);
            else if (lsOperacao == "SubstituirNfse") lsResposta = Substitui(dados);
            else throw new InvalidOperationException("Operação desconhecida: " + lsOperacao);

            return "<" + lsOperacao + "Response xmlns=\"http://nfse.abrasf.org.br\"><outputXML>" + SecurityElement.Escape("<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + lsResposta) + "</outputXML></" + lsOperacao + "Response>";
        }

        private string RecepcionaLote(XmlDocument dados)
        {
            string lsErros = "";
            List<string> rpsLote = new List<string>();
            foreach (XmlElement inf in dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", ABRASF))
            {
                XmlElement identificacao = inf["Rps", ABRASF]["IdentificacaoRps", ABRASF];
                string lsRps = Valor(inf["Prestador", ABRASF], "CpfCnpj") + "|" + Valor(identificacao, "Numero") + "|" + Valor(identificacao, "Serie");
                if (rpsLote.Contains(lsRps) || notas.Exists(n => n.Cnpj + "|" + n.NumeroRps + "|" + n.SerieRps == lsRps))
                    lsErros += MensagemRetorno("E10", "RPS já informado: número " + Valor(identificacao, "Numero") + " série " + Valor(identificacao, "Serie"), "Envie um RPS que ainda não foi convertido em NFS-e.");
                rpsLote.Add(lsRps);
            }

            string lsCabecalho = "<EnviarLoteRpsSincronoResposta xmlns=\"" + ABRASF + "\"><NumeroLote>" + SecurityElement.Escape(Valor(dados.DocumentElement, "NumeroLote")) + "</NumeroLote><DataRecebimento>" + Agora() + "</DataRecebimento>";
            if (lsErros != "")
                return lsCabecalho + "<ListaMensagemRetorno>" + lsErros + "</ListaMensagemRetorno></EnviarLoteRpsSincronoResposta>";

            string lsLista = "";
            foreach (XmlElement inf in dados.GetElementsByTagName("InfDeclaracaoPrestacaoServico", ABRASF))
                lsLista += CompNfse(Emite(inf));
            return lsCabecalho + "<Protocolo>" + DateTime.Now.ToString("yyyyMMdd") + (++giProtocolo).ToString("000000") + "</Protocolo><ListaNfse>" + lsLista + "</ListaNfse></EnviarLoteRpsSincronoResposta>";
        }

        private string Cancela(XmlDocument dados)
        {
            XmlElement pedido = (XmlElement)dados.GetElementsByTagName("Pedido", ABRASF)[0];
            Nota nota;
            string lsErro = VerificaPedido(pedido, out nota);
            if (lsErro != null)
                return "<CancelarNfseResposta xmlns=\"" + ABRASF + "\"><ListaMensagemRetorno>" + lsErro + "</ListaMensagemRetorno></CancelarNfseResposta>";

            nota.Cancelada = true;
            return "<CancelarNfseResposta xmlns=\"" + ABRASF + "\"><RetCancelamento><NfseCancelamento><Confirmacao>" + pedido.OuterXml +
                   "<DataHora>" + Agora() + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento></CancelarNfseResposta>";
        }

        private string Substitui(XmlDocument dados)
        {
            XmlElement substituicao = (XmlElement)dados.GetElementsByTagName("SubstituicaoNfse", ABRASF)[0];
            Nota antiga;
            string lsErro = VerificaPedido(substituicao["Pedido", ABRASF], out antiga);
            if (lsErro != null)
                return "<SubstituirNfseResposta xmlns=\"" + ABRASF + "\"><ListaMensagemRetorno>" + lsErro + "</ListaMensagemRetorno></SubstituirNfseResposta>";

            Nota nova = Emite(substituicao["Rps", ABRASF]["InfDeclaracaoPrestacaoServico", ABRASF]);
            antiga.Cancelada = true;
            return "<SubstituirNfseResposta xmlns=\"" + ABRASF + "\"><RetSubstituicao><NfseSubstituida>" + CompNfse(antiga) +
                   "</NfseSubstituida><NfseSubstituidora>" + CompNfse(nova) + "</NfseSubstituidora></RetSubstituicao></SubstituirNfseResposta>";
        }

        private string VerificaPedido(XmlElement pedido, out Nota nota)
        {
            XmlElement identificacao = (XmlElement)pedido.GetElementsByTagName("IdentificacaoNfse", ABRASF)[0];
            string lsNumero = Valor(identificacao, "Numero"), lsCnpj = Valor(identificacao, "CpfCnpj");
            nota = notas.Find(n => n.Numero == lsNumero && n.Cnpj == lsCnpj);
            if (nota == null)
                return MensagemRetorno("E78", "NFS-e " + lsNumero + " não encontrada para o prestador " + lsCnpj, "Informe o número de uma NFS-e emitida pelo prestador.");
            if (nota.Cancelada)
                return MensagemRetorno("E79", "NFS-e " + lsNumero + " já está cancelada", "");
            return null;
        }

        private Nota Emite(XmlElement inf)
        {
            XmlElement identificacao = inf["Rps", ABRASF]["IdentificacaoRps", ABRASF];
            Nota nota = new Nota();
            nota.Numero = (notas.Count + 1).ToString();
            nota.Cnpj = Valor(inf["Prestador", ABRASF], "CpfCnpj");
            nota.NumeroRps = Valor(identificacao, "Numero");
            nota.SerieRps = Valor(identificacao, "Serie");
            string lsDataEmissao = Agora();
            string lsCodigo;
            using (SHA1 sha1 = SHA1.Create())
                lsCodigo = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + lsDataEmissao + inf.OuterXml))).Replace("-", "").Substring(0, 9);
            nota.InfNfse = "<InfNfse><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + lsCodigo + "</CodigoVerificacao><DataEmissao>" + lsDataEmissao +
                           "</DataEmissao><DeclaracaoPrestacaoServico>" + inf.OuterXml + "</DeclaracaoPrestacaoServico></InfNfse>";
            notas.Add(nota);
            return nota;
        }

        private static string CompNfse(Nota nota)
        {
            return "<CompNfse><Nfse>" + nota.InfNfse + "</Nfse></CompNfse>";
        }

        private static string MensagemRetorno(string psCodigo, string psMensagem, string psCorrecao)
        {
            return "<MensagemRetorno><Codigo>" + psCodigo + "</Codigo><Mensagem>" + SecurityElement.Escape(psMensagem) + "</Mensagem><Correcao>" + SecurityElement.Escape(psCorrecao) + "</Correcao></MensagemRetorno>";
        }

        private static string Valor(XmlElement elemento, string psNome)
        {
            XmlNode no = elemento.GetElementsByTagName(psNome, "*")[0];
            return no == null ? "" : no.InnerText;
        }

        private static string Agora()
        {
            return DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
        }
    }
}
