// Stand-in for the host's library Funcoes: log, configurador.xml parameters, XML signature and validation,
// and the files that keep the municipality's XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Funcoes
{
    public static class Log
    {
        public static void WriteLine(string psTexto)
        {
            File.AppendAllText("nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + psTexto + Environment.NewLine);
        }
    }

    public static class FunGenericas
    {
        // configurador.xml: <Configurador><Prestador Cnpj="..."><parametro>valor</parametro>...</Prestador></Configurador>
        public static string BuscaComplementosConfigurador(string psCnpj, string psNome)
        {
            if (!File.Exists("configurador.xml")) return "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load("configurador.xml");
            foreach (XmlElement prestador in xmlDoc.GetElementsByTagName("Prestador"))
            {
                if (prestador.GetAttribute("Cnpj") != psCnpj) continue;
                foreach (XmlNode parametro in prestador.ChildNodes)
                    if (parametro.Name == psNome) return parametro.InnerText;
            }
            return "";
        }

        public static bool CarregaParamNumeroNotaPrefeitura(string psCnpj)
        {
            return BuscaComplementosConfigurador(psCnpj, "NumeroNotaPrefeitura").Trim().ToLower() == "sim";
        }

        public static string retornaNumeroNfse(string psNumero)
        {
            return psNumero.Trim().Length > 11 ? psNumero.Substring(4) : psNumero;
        }
    }

    public static class AssinadorXml
    {
        // Ids are numbers and can repeat in one document: the reference resolves to the element being signed.
        private class AssinaturaElemento : SignedXml
        {
            private readonly XmlElement gxElemento;
            public AssinaturaElemento(XmlDocument doc, XmlElement elemento) : base(doc) { gxElemento = elemento; }
            public override XmlElement GetIdElement(XmlDocument document, string idValue) { return gxElemento; }
        }

        public static void AssinaXML(X509Certificate2 certificado, string psTag, string psAtributoId, string psTagFilha, ref XmlDocument doc)
        {
            List<XmlElement> elementos = new List<XmlElement>();
            foreach (XmlElement elemento in doc.GetElementsByTagName(psTag)) elementos.Add(elemento);

            foreach (XmlElement elemento in elementos)
            {
                XmlElement alvo = psTagFilha == null ? elemento : elemento[psTagFilha, elemento.NamespaceURI];
                if (alvo == null) continue;

                AssinaturaElemento assinatura = new AssinaturaElemento(doc, alvo);
                assinatura.SigningKey = certificado.PrivateKey;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                Reference referencia = new Reference("#" + alvo.GetAttribute(psAtributoId));
                referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();

                XmlNode destino = psTagFilha == null ? elemento.ParentNode : elemento;
                destino.AppendChild(doc.ImportNode(assinatura.GetXml(), true));
            }
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string psNamespace, string psArquivoXsd, XmlDocument doc)
        {
            StringBuilder erros = new StringBuilder();
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(psNamespace, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, psArquivoXsd));
            doc.Validate((sender, e) => erros.AppendLine(e.Message));
            if (erros.Length > 0)
                throw new XmlSchemaValidationException("XML inválido segundo " + psArquivoXsd + ":" + Environment.NewLine + erros);
        }
    }

    public static class GravaXmlPrefeitura
    {
        public static void GravaXmlPrefeituraConsulta(string psCnpj, string psNumero, string psXml)
        {
            Grava(psCnpj, psNumero, "consulta", psXml);
        }

        public static void GravaXmlPrefeituraCancelamento(string psCnpj, string psNumero, string psXml)
        {
            Grava(psCnpj, psNumero, "cancelamento", psXml);
        }

        private static void Grava(string psCnpj, string psNumero, string psTipo, string psXml)
        {
            Directory.CreateDirectory("xmlprefeitura");
            File.WriteAllText(Path.Combine("xmlprefeitura", psCnpj + "." + psNumero + "." + psTipo + ".xml"), psXml);
        }
    }
}
