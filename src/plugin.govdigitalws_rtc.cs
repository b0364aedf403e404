/*
 * Sends RPS batches and cancellations to a municipal NFS-e SOAP service in the ABRASF namespace,
 * and answers consultations from local files instead of the service. Send and cancel convert the
 * caller's nfsetipos objects into the proxy's types, serialize them, sign them when a certificate
 * is given, validate against the plugin's XSD, call the service and rewrite its reply into an
 * ABRASF-style response string. A successful issue writes text files under a lotes folder, keyed
 * by CNPJ with protocol, RPS number and series, or note number. The consultations and the
 * substitution path read those files back, so an issue must succeed first.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using Funcoes;
using proxy_govdigitalws_rtc;
using nfse_govdigitalws_rtc;
using nfsecomum;

namespace plugins
{
    /// <summary>
    /// Plugin type implementing IPluginSolucao. One instance keeps the offset and last-reply fields
    /// between calls, so gsXmlPrefeitura and gsNumeroNota can still hold values from an earlier
    /// call when a later one starts. Each send or cancel reloads giFormatacaoNumero before it uses
    /// it.
    /// </summary>
    public class plugin_govdigitalws_rtc : IPluginSolucao
    {
        /// <summary>
        /// Reported to the host by Versao. The longer VERSAO text below appears only in the log
        /// line written at the start of each send, consultation and cancel method.
        /// </summary>
        private const string VERSAONOVA = "1";
        private const string VERSAO = "v1 07/01/2025";
        /// <summary>
        /// Target namespace handed to the validator together with the schema file name. It is the
        /// same namespace that the hand-built response strings declare as their default.
        /// </summary>
        private const String NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// Header XML passed unchanged as the first argument of every service call made here:
        /// substitution, synchronous reception and cancellation. It declares data version 2.00 in
        /// the ABRASF namespace.
        /// </summary>
        private const String CABECALHO = @"<?xml version=""1.0"" encoding=""UTF-8"" standalone=""yes""?><ns2:cabecalho xmlns=""http://www.w3.org/2000/09/xmldsig#"" xmlns:ns2=""http://www.abrasf.org.br/nfse.xsd"" versao=""2.00""><ns2:versaoDados>2.00</ns2:versaoDados></ns2:cabecalho>";
        /// <summary>
        /// Raw reply text of the last service call, kept before any prefix stripping, or the raw
        /// reply read back from a lote file by a consultation. It is written into lote files and
        /// handed to GravaXmlPrefeitura.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Note number passed to GravaXmlPrefeitura. A consultation sets it from the sixth line of
        /// the lote file. A successful cancel sets it from the reply's first Numero element,
        /// without the offset removed.
        /// </summary>
        private string gsNumeroNota = "";
        /// <summary>
        /// giFormatacaoNumero is the per-CNPJ offset loaded by FormatacaoNumero, or 0 when that
        /// option is absent or not numeric. giNumeroRPS holds the last RPS number after the offset
        /// is added. giNumeroNfse holds the last note number after the offset is removed, unless
        /// CarregaParamNumeroNotaPrefeitura is true for the CNPJ.
        /// </summary>
        private Int64 giFormatacaoNumero = 0, giNumeroRPS = 0, giNumeroNfse = 0;

        /// <summary>
        /// Returns VERSAONOVA through the ref parameter and ignores the value passed in.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both ref parameters with fixed endpoint strings, production first and the test
        /// environment second. Neither depends on the CNPJ or on any configuration.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = @"https://govdigital.com.br/ws/SIGLAMUNICIPIO";
            homologacao = @"https://homolog.govdigital.com.br/ws/SIGLAMUNICIPIO";
        }

#pragma warning disable 168
        /// <summary>
        /// Has the shape of a RemoteCertificateValidationCallback. It logs the server certificate's
        /// name and accepts only when SslPolicyErrors is None, so any chain or name mismatch is
        /// rejected.
        /// </summary>
        private static bool ValidaCertificado(Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }
#pragma warning restore 168

        /// <summary>
        /// Issues a batch through the synchronous reception operation, or through the substitution
        /// operation when the configurator enables it and the serialized batch mentions
        /// RpsSubstituido. resposta receives either a success envelope with NumeroLote,
        /// DataRecebimento and Protocolo, or a ListaMensagemRetorno. Only the first RPS of the
        /// batch feeds the lote files and the success envelope. Exceptions from conversion, signing
        /// and the service call propagate, because only the reply handling sits inside a try.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroEnviarLoteRps " + VERSAO);
            // Must run before ConverteEnviarLoteRpsEnvio, which adds giFormatacaoNumero to every
            // RPS number, and before the reply is parsed, where the offset is subtracted again.
            // With an offset of 1000000, RPS 15 goes out as 1000015, and a returned note 1000042
            // is stored as 42.
            FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            // Converte o objeto para o namespace Interno

            EnviarLoteRpsEnvio enviarPrest = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            // Recupera o XML do objeto gerado
            Stream memStream = new MemoryStream(512000);
            // Serializes the converted request into a memory stream, rewinds it and copies every
            // byte out. This lets the XML be edited as a string before it is parsed for signing.
            XmlSerializer x = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            x.Serialize(memStream, enviarPrest);
            memStream.Seek(0, SeekOrigin.Begin);
            Byte[] bArray = new byte[memStream.Length];
            memStream.Read(bArray, 0, Convert.ToInt32(memStream.Length));

            // Decoded as UTF-8 to match the encoding XmlSerializer writes to a Stream by default.
            string xmlLoteRps = System.Text.Encoding.UTF8.GetString(bArray);

            // The serialized root name EnviarLoteRpsEnvio becomes EnviarLoteRpsSincronoEnvio in
            // both its start and end tags. Replace is a plain text substitution, so any other
            // occurrence of that word in the XML changes too.
            xmlLoteRps = xmlLoteRps.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");

            // The certificate details are only logged here. The certificate is used later for
            // signing and, on https URLs, for the client TLS handshake.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
            }

            // Converte XMl e Faz tratamento para enviar RpsSubstituido !!!
            string lsSubstituicao = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "opsubstituirnf");

            // If the option is empty or the text has no RpsSubstituido, this is an ordinary issue.
            // If the option is exactly 'sim' and RpsSubstituido is present, this is a
            // substitution. Any other non-empty value with RpsSubstituido returns E98 and sends
            // nothing. The check scans the whole serialized string, so the word appearing anywhere
            // in it counts.
            if (!lsSubstituicao.Equals("") && xmlLoteRps.Contains("RpsSubstituido"))
            {
                // The comparison is case-sensitive, so 'Sim' or 'SIM' falls into the
                // invalid-parameter branch below.
                if (lsSubstituicao.Equals("sim"))
                {
                    Log.WriteLine("OPERAÇÃO SubstituirNfseEnvio!");

                    // Builds a separate SubstituirNfseEnvio from the original request, not from
                    // the batch already serialized above. It looks up the note being replaced in
                    // the lote file of the replaced RPS, so that RPS must have been issued through
                    // this plugin first.
                    SubstituirNfseEnvio lsNotaSubstituta = ConverteSubstituirNfse(envio.EnviarLoteRpsEnvio);

                    // Recupera o XML do objeto gerado
                    memStream = new MemoryStream(512000);
                    x = new XmlSerializer(typeof(SubstituirNfseEnvio));
                    x.Serialize(memStream, lsNotaSubstituta);
                    memStream.Seek(0, SeekOrigin.Begin);
                    bArray = new byte[memStream.Length];
                    memStream.Read(bArray, 0, Convert.ToInt32(memStream.Length));

                    xmlLoteRps = System.Text.Encoding.UTF8.GetString(bArray);

                    Log.WriteLine("ENVIO SUBSTITUIÇÃO convertido" + "\r\n" + xmlLoteRps);

                    // Criar o documento XML
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.LoadXml(xmlLoteRps);

                    // Without a certificate nothing is signed. Otherwise three elements are signed
                    // in this order, each through its Id attribute: the substitution wrapper, the
                    // cancellation request and the new declaration.
                    if (certificado != null)
                    {
                        AssinadorXml.AssinaXML(certificado, "SubstituicaoNfse", "Id", null, ref xmldoc);
                        AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmldoc);
                        AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmldoc);
                    }

                    // The signed text replaces the unsigned string, so what is logged, validated
                    // and sent includes the signatures.
                    xmlLoteRps = xmldoc.OuterXml;
                    Log.WriteLine("ENVIO assinado" + "\r\n" + xmlLoteRps);
                    // Validation runs on the signed document against the plugin's schema in the
                    // ABRASF namespace.
                    ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws_rtc.xsd", xmldoc);
                    Log.WriteLine("VALIDOU O XML");

                    // Envia eVENTO de cancelamento por substituição
                    NfseServiceImplPctuService nfseGovdigitalwsRtcWS = new NfseServiceImplPctuService();
                    // The endpoint is whatever URL the caller passes. Nothing here compares it
                    // with the values from RetornaURLs.
                    nfseGovdigitalwsRtcWS.Url = url;

                    // ServicePointManager settings are static and apply to every later HTTP
                    // connection in the process, not just this proxy. Expect100Continue false
                    // sends the body without waiting for a 100 Continue reply. SecurityProtocol
                    // limits which protocol versions may be negotiated.
                    System.Net.ServicePointManager.Expect100Continue = false;
                    SecurityProtocolType securityProtocolType = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                    System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;
                    System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;

                    // The certificate is attached for client authentication only when the URL
                    // starts with lower-case 'https'. A URL beginning with 'HTTPS' or 'http' goes
                    // out without it.
                    if (url.StartsWith("https"))
                    {
                        nfseGovdigitalwsRtcWS.ClientCertificates.Add(certificado);
                    }

                    // The substitution call sits outside any try. A SOAP fault or network error
                    // therefore escapes this method instead of producing an E98 response.
                    string lsResposta = nfseGovdigitalwsRtcWS.SubstituirNfse(CABECALHO, xmlLoteRps);
                    Log.WriteLine("RESPOSTA" + "\r\n" + lsResposta);
                    // Stored before prefixes are stripped, so the lote files keep the reply
                    // exactly as received.
                    gsXmlPrefeitura = lsResposta;

                    XmlDocument xmlDoc = new XmlDocument();
                    XmlNodeList xmlNodeListNumeroLote = null;
                    XmlNodeList xmlNodeListDataRecebimento = null;
                    XmlNodeList xmlNodeListCompNfse = null;
                    string lsListaErro = "";

                    try
                    {
                        // Removing the 'ns2:' prefix lets GetElementsByTagName with a bare name
                        // match elements that were written with that prefix. The xmlns:ns2
                        // declaration itself stays, and the document still loads.
                        lsResposta = lsResposta.Replace("ns2:", "");
                        xmlDoc.LoadXml(lsResposta);

                        xmlNodeListNumeroLote = xmlDoc.GetElementsByTagName("NumeroLote");
                        xmlNodeListDataRecebimento = xmlDoc.GetElementsByTagName("DataRecebimento");
                        xmlNodeListCompNfse = xmlDoc.GetElementsByTagName("CompNfse");

                        //nota efetivada
                        if (xmlNodeListCompNfse != null && xmlNodeListCompNfse.Count > 0)
                        {
                            // A CompNfse element anywhere in the reply counts as success.
                            // Otherwise the reply is read as a list of error messages.
                            Log.WriteLine("Nota efetivada");

                            // These lookups pass the namespace wildcard, so they match by local
                            // name in any namespace, whether or not a prefix remained.
                            XmlNodeList xmlNodeListCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");
                            XmlNodeList xmlNodeListNumero = xmlDoc.GetElementsByTagName("Numero", "*");
                            XmlNodeList xmlNodeListInfNfse = xmlDoc.GetElementsByTagName("InfNfse", "*");
                            XmlNodeList xmlNodeListDataEmissao = xmlDoc.GetElementsByTagName("DataEmissao", "*");

                            //Chama rotina de gravacao de arquivo
                            if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                            // Takes the first child text of the second InfNfse element in document
                            // order as the issued number. With an offset of 1000000 and
                            // CarregaParamNumeroNotaPrefeitura false, 1000042 becomes 42. With
                            // fewer than two InfNfse elements the indexer returns null, the access
                            // throws, and the catch below answers E98.
                            if (FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                                giNumeroNfse = Int64.Parse(xmlNodeListInfNfse[1].FirstChild.InnerText);
                            else
                                giNumeroNfse = Int64.Parse(xmlNodeListInfNfse[1].FirstChild.InnerText) - giFormatacaoNumero;

                            // One timestamp is taken so that both lote files record the same local
                            // write time.
                            DateTime ldDate = DateTime.Now;
                            string tcId = "";
                            // Key of the first file: CNPJ, RPS number parsed to drop leading
                            // zeros, and series. For example, CNPJ C with RPS '0015' and series
                            // 'A' gives 'C.15.A'. The RPS consultation and BuscaNfCancelar build
                            // the same key.
                            tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                            // Line order read back by the consultations: RPS number, series, type,
                            // RPS issue date, local write time, stored note number, verification
                            // code, then an eighth line and the raw reply. CaminhoLote confines
                            // the name to the lotes folder, and StreamWriter overwrites any
                            // existing file of that name.
                            StreamWriter wr = new StreamWriter(CaminhoLote("lotes", tcId));
                            wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                            wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                            wr.WriteLine(giNumeroNfse);
                            // Uses the second CodigoVerificacao in document order, the same index
                            // used for the number above.
                            wr.WriteLine(xmlNodeListCodigoVerificacao[1].InnerText);
                            // In this path the eighth line is the first child text of the first
                            // InfNfse. As long as it does not start with '<', consultations put it
                            // inside NfseSubstituida instead of treating it as part of the raw
                            // reply.
                            wr.WriteLine(xmlNodeListInfNfse[0].FirstChild.InnerText);
                            // The raw reply may span several lines. Consultations read it back
                            // with ReadToEnd.
                            wr.WriteLine(gsXmlPrefeitura);
                            wr.Close();

                            //grava arquivo segundo arquivo, por cnpj-numero da nfe

                            tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                            wr = new StreamWriter(CaminhoLote("lotes", tcId));
                            wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                            wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                            wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                            wr.WriteLine(giNumeroNfse);
                            wr.WriteLine(xmlNodeListCodigoVerificacao[1].InnerText);
                            wr.WriteLine(xmlNodeListInfNfse[0].FirstChild.InnerText);
                            wr.WriteLine(gsXmlPrefeitura);
                            wr.Close();

                            // Reports the stored note number as NumeroLote, the RPS issue date as
                            // DataRecebimento, and 'number.series' of the first RPS as Protocolo,
                            // for example '15.A'. A lote consultation with that protocol then
                            // builds 'C.15.A' and finds the first file written above.
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero) + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "</Protocolo></EnviarLoteRpsResposta>";
                        }
                        //erro na nota
                        else
                        {
                            // When there is no CompNfse, every MensagemRetorno, matched by local
                            // name, is copied into a fresh list. If the reply holds none, the list
                            // is returned empty.
                            Log.WriteLine("Nota não efetivada");
                            XmlNodeList xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                            if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
                            {
                                for (int i = 0; i < xmlNodeListMensagemRetorno.Count; i++)
                                {
                                    XmlNode oNo = xmlNodeListMensagemRetorno[i];
                                    Log.WriteLine("erro: " + oNo.InnerText);
                                    string cod = "";
                                    string mensagem = "";
                                    string correcao = "";

                                    // Only direct children named Codigo, Mensagem and Correcao are
                                    // picked up. The last one of each name wins.
                                    foreach (XmlNode oNoRetorno in oNo.ChildNodes)
                                    {
                                        if (oNoRetorno.LocalName.Equals("Codigo"))
                                            cod = oNoRetorno.InnerText;
                                        else if (oNoRetorno.LocalName.Equals("Mensagem"))
                                            mensagem = oNoRetorno.InnerText;
                                        else if (oNoRetorno.LocalName.Equals("Correcao"))
                                            correcao = oNoRetorno.InnerText;
                                    }
                                    // A Correcao element is emitted only when its text is
                                    // non-blank after trimming.
                                    lsListaErro = lsListaErro + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") + "</MensagemRetorno>";
                                }
                            }
                            // The errors are wrapped in the same EnviarLoteRpsResposta root as the
                            // success envelope, so the caller tells the outcomes apart only by the
                            // child element.
                            resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + lsListaErro + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any failure while parsing the reply or writing lote files ends here. The
                        // raw reply goes into Correcao with '<' and '>' turned into '-', so its
                        // tags are not read as nested elements.
                        Log.WriteLine("ERRO: " + ex.ToString());
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem><Correcao>" + lsResposta.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
                else
                {
                    // Reached when opsubstituirnf holds anything other than 'sim' and the batch
                    // mentions RpsSubstituido. Nothing is sent, and the caller gets an E98 that
                    // names the expected value.
                    Log.WriteLine("OPERAÇÃO DE SUBSTITUIÇÃO COM PARAMETRO NO CONFIGURADOR INVÁLIDO. CASO USE A OPERAÇÃO, COLOCAR VALOR: sim ");
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Operação de substituição com parâmetro opsubstituirnf inválido no configurador</Mensagem><Correcao>Caso use a operação, colocar valor: sim</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            else
            {
                // Ordinary issue path. It is also taken when opsubstituirnf is empty, even if the
                // batch carries RpsSubstituido.
                Log.WriteLine("ENVIO convertido" + "\r\n" + xmlLoteRps);

                // Criar o documento XML
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(xmlLoteRps);

                if (certificado != null)
                {
                    // Without a certificate nothing is signed. The declaration is signed before
                    // the enclosing LoteRps, so the LoteRps signature is computed over content
                    // that no longer changes.
                    AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref xmldoc);
                    AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmldoc);
                }

                // OuterXml now carries the signatures and is the text that gets logged, validated
                // and sent.
                xmlLoteRps = xmldoc.OuterXml;
                Log.WriteLine("ENVIO assinado" + "\r\n" + xmlLoteRps);
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws_rtc.xsd", xmldoc);

                // Envia XML
                NfseServiceImplPctuService nfseGovdigitalwsRtcWS = new NfseServiceImplPctuService();
                nfseGovdigitalwsRtcWS.Url = url;

                System.Net.ServicePointManager.Expect100Continue = false;
                SecurityProtocolType securityProtocolType = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;
                System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;

                if (url.StartsWith("https"))
                {
                    nfseGovdigitalwsRtcWS.ClientCertificates.Add(certificado);
                }

                // Goes through the synchronous reception operation. Like the substitution call, it
                // is outside the try, so service and network exceptions propagate to the caller.
                string lsResposta = nfseGovdigitalwsRtcWS.RecepcionarLoteRpsSincrono(CABECALHO, xmlLoteRps);
                Log.WriteLine("RESPOSTA" + "\r\n" + lsResposta);
                gsXmlPrefeitura = lsResposta;

                XmlDocument xmlDoc = new XmlDocument();
                XmlNodeList xmlNodeListNumeroLote = null;
                XmlNodeList xmlNodeListDataRecebimento = null;
                XmlNodeList xmlNodeListProtocolo = null;
                XmlNodeList xmlNodeListCompNfse = null;
                String lsListaErro = "";

                try
                {
                    // Both 'ns2:' and 'ns3:' prefixes are stripped so that bare-name lookups such
                    // as Protocolo and CompNfse match.
                    lsResposta = lsResposta.Replace("ns2:", "");
                    lsResposta = lsResposta.Replace("ns3:", "");
                    xmlDoc.LoadXml(lsResposta);

                    // The first Protocolo element becomes both the key of the first lote file and
                    // the Protocolo returned to the caller.
                    xmlNodeListProtocolo = xmlDoc.GetElementsByTagName("Protocolo");
                    xmlNodeListNumeroLote = xmlDoc.GetElementsByTagName("NumeroLote");
                    xmlNodeListDataRecebimento = xmlDoc.GetElementsByTagName("DataRecebimento");
                    xmlNodeListCompNfse = xmlDoc.GetElementsByTagName("CompNfse");

                    //nota efetivada
                    if (xmlNodeListCompNfse != null && xmlNodeListCompNfse.Count > 0)
                    {
                        Log.WriteLine("Nota efetivada");

                        XmlNodeList xmlNodeListCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");
                        XmlNodeList xmlNodeListNumero = xmlDoc.GetElementsByTagName("Numero", "*");

                        //Chama rotina de gravacao de arquivo
                        if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                        // The first Numero element in document order, matched by local name, is
                        // taken as the issued number. The offset is removed unless
                        // CarregaParamNumeroNotaPrefeitura is true for the CNPJ. A non-numeric
                        // value throws, and the catch answers E98.
                        if (FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                            giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText);
                        else
                            giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText) - giFormatacaoNumero;

                        string tcId = "";
                        // First key: CNPJ and the service protocol, for example 'C.P123'. This is
                        // the name the lote consultation looks for.
                        tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xmlNodeListProtocolo[0].InnerText;

                        DateTime ldDate = DateTime.Now;

                        // Seven data lines are followed directly by the raw reply. When the
                        // reply's first line starts with '<', consultations keep it as part of the
                        // raw XML rather than wrapping it as a substituted note.
                        StreamWriter wr = new StreamWriter(CaminhoLote("lotes", tcId));
                        wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(giNumeroNfse);
                        wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                        wr.WriteLine(gsXmlPrefeitura);
                        wr.Close();

                        //grava arquivo segundo arquivo, por cnpj-numero-serie do rps

                        tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                        // Second file, keyed by CNPJ, RPS number without leading zeros and series.
                        // It has the same content and serves the RPS consultation and
                        // BuscaNfCancelar.
                        wr = new StreamWriter(CaminhoLote("lotes", tcId));
                        wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(giNumeroNfse);
                        wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                        wr.WriteLine(gsXmlPrefeitura);
                        wr.Close();

                        //grava terceiro arquivo, por cnpj-numero da nfe

                        tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                        // Third file, keyed by CNPJ and stored note number, for the note-number
                        // consultation. The three files differ only in name.
                        wr = new StreamWriter(CaminhoLote("lotes", tcId));
                        wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                        wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                        wr.WriteLine(giNumeroNfse);
                        wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                        wr.WriteLine(gsXmlPrefeitura);
                        wr.Close();

                        // Success envelope: the stored note number goes in NumeroLote and the RPS
                        // issue date in DataRecebimento. Protocolo carries the service's own
                        // protocol, which keys the first file.
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + xmlNodeListProtocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                    }
                    //erro na nota
                    else
                    {
                        // Failure branch. Every MensagemRetorno, matched by local name, is rebuilt
                        // with its Codigo, Mensagem and optional Correcao.
                        Log.WriteLine("Nota não efetivada");
                        XmlNodeList xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                        if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
                        {
                            for (int i = 0; i < xmlNodeListMensagemRetorno.Count; i++)
                            {
                                XmlNode oNo = xmlNodeListMensagemRetorno[i];
                                Log.WriteLine("erro: " + oNo.InnerText);
                                string cod = "";
                                string mensagem = "";
                                string correcao = "";

                                foreach (XmlNode oNoRetorno in oNo.ChildNodes)
                                {
                                    if (oNoRetorno.LocalName.Equals("Codigo"))
                                        cod = oNoRetorno.InnerText;
                                    else if (oNoRetorno.LocalName.Equals("Mensagem"))
                                        mensagem = oNoRetorno.InnerText;
                                    else if (oNoRetorno.LocalName.Equals("Correcao"))
                                        correcao = oNoRetorno.InnerText;
                                }
                                lsListaErro = lsListaErro + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") + "</MensagemRetorno>";
                            }
                        }
                        // If no MensagemRetorno exists, the caller receives an empty
                        // ListaMensagemRetorno rather than an error code.
                        resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + lsListaErro + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                    }
                }
                catch (Exception ex)
                {
                    // Logs the full exception and returns E98, with the raw reply flattened into
                    // Correcao as in the substitution path.
                    Log.WriteLine("ERRO: " + ex.ToString());
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote. Favor verificar os logs</Mensagem><Correcao>" + lsResposta.Replace("<", "-").Replace(">", "-") + "</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
        }

        /// <summary>
        /// Issues a batch through the synchronous reception operation, with no substitution
        /// handling. The flow follows the ordinary path of the batch send, except that the Rps
        /// element is signed with InfDeclaracaoPrestacaoServico as an extra argument and the catch
        /// does not log the exception.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroEnviarLoteRpsSincrono " + VERSAO);
            // The offset is loaded first because both the conversion and the reply parsing use it.
            FormatacaoNumero(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, ref giFormatacaoNumero);

            // Converte o objeto para o namespace Interno
            EnviarLoteRpsEnvio enviarPrest = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio);

            // Recupera o XML do objeto gerado
            Stream memStream = new MemoryStream(512000);
            // Same serialize-to-string steps as the batch send. The initial 512000-byte capacity
            // is only a starting size, since MemoryStream grows when needed.
            XmlSerializer x = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            x.Serialize(memStream, enviarPrest);
            memStream.Seek(0, SeekOrigin.Begin);
            Byte[] bArray = new byte[memStream.Length];
            memStream.Read(bArray, 0, Convert.ToInt32(memStream.Length));

            string xmlLoteRps = System.Text.Encoding.UTF8.GetString(bArray);
            // Renames the root element text before parsing, so the document that is signed and
            // validated already carries the name the reception operation receives.
            xmlLoteRps = xmlLoteRps.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            xmlLoteRps = xmlLoteRps.Replace("EnviarLoteRpsEnvio", "EnviarLoteRpsSincronoEnvio");
            Log.WriteLine("ENVIO convertido" + "\r\n" + xmlLoteRps);

            // Criar o documento XML
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlLoteRps);

            if (certificado != null)
            {
                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Runs only with a certificate. The Rps element is signed with
                // InfDeclaracaoPrestacaoServico passed as the fourth argument, and LoteRps is
                // signed afterwards.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmldoc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref xmldoc);
            }
            xmlLoteRps = xmldoc.OuterXml;

            Log.WriteLine("ENVIO assinado" + "\r\n" + xmlLoteRps);
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws_rtc.xsd", xmldoc);


            // Envia XML
            NfseServiceImplPctuService nfseGovdigitalwsRtcWS = new NfseServiceImplPctuService();
            nfseGovdigitalwsRtcWS.Url = url;
            System.Net.ServicePointManager.Expect100Continue = false;
            SecurityProtocolType securityProtocolType = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;
            System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;

            if (url.StartsWith("https"))
            {
                nfseGovdigitalwsRtcWS.ClientCertificates.Add(certificado);
            }

            // The service call is outside the try. Only the reply handling below is guarded.
            string lsResposta = nfseGovdigitalwsRtcWS.RecepcionarLoteRpsSincrono(CABECALHO, xmlLoteRps);
            Log.WriteLine("RESPOSTA" + "\r\n" + lsResposta);
            gsXmlPrefeitura = lsResposta;

            XmlDocument xmlDoc = new XmlDocument();
            XmlNodeList xmlNodeListNumeroLote = null;
            XmlNodeList xmlNodeListDataRecebimento = null;
            XmlNodeList xmlNodeListProtocolo = null;
            XmlNodeList xmlNodeListCompNfse = null;
            string lsListaErro = "";

            try
            {
                lsResposta = lsResposta.Replace("ns2:", "");
                lsResposta = lsResposta.Replace("ns3:", "");
                xmlDoc.LoadXml(lsResposta);

                xmlNodeListProtocolo = xmlDoc.GetElementsByTagName("Protocolo");
                xmlNodeListNumeroLote = xmlDoc.GetElementsByTagName("NumeroLote");
                xmlNodeListDataRecebimento = xmlDoc.GetElementsByTagName("DataRecebimento");
                xmlNodeListCompNfse = xmlDoc.GetElementsByTagName("CompNfse");

                //nota efetivada
                if (xmlNodeListCompNfse != null && xmlNodeListCompNfse.Count > 0)
                {
                    // On success the first verification code is logged at once. If CompNfse is
                    // present but no CodigoVerificacao exists, the null indexer result throws
                    // inside the try and the catch answers E98.
                    XmlNodeList xmlNodeListCodigoVerificacao = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");
                    Log.WriteLine("Nota efetivada - código verificação = " + xmlNodeListCodigoVerificacao[0].InnerText);

                    XmlNodeList xmlNodeListNumero = xmlDoc.GetElementsByTagName("Numero", "*");

                    //Chama rotina de gravacao de arquivo
                    if (!Directory.Exists("lotes")) Directory.CreateDirectory("lotes");
                    // Same offset rule as the batch send: with an offset of 1000000 a returned
                    // 1000042 is stored as 42, unless CarregaParamNumeroNotaPrefeitura is true.
                    if (FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item))
                        giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText);
                    else
                        giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText) - giFormatacaoNumero;

                    string tcId = "";
                    // First file, keyed by CNPJ and service protocol, which the lote consultation
                    // opens.
                    tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + xmlNodeListProtocolo[0].InnerText;

                    DateTime ldDate = DateTime.Now;

                    // Seven data lines, ending with the first verification code, followed by the
                    // raw reply as received.
                    StreamWriter wr = new StreamWriter(CaminhoLote("lotes", tcId));
                    wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(giNumeroNfse);
                    wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                    wr.WriteLine(gsXmlPrefeitura);
                    wr.Close();

                    //grava arquivo segundo arquivo, por cnpj-numero-serie do rps

                    tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero).ToString() + "." + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;

                    // Same content under the CNPJ.number.series key, for the RPS consultation and
                    // for BuscaNfCancelar during a later substitution.
                    wr = new StreamWriter(CaminhoLote("lotes", tcId));
                    wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(giNumeroNfse);
                    wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                    wr.WriteLine(gsXmlPrefeitura);
                    wr.Close();

                    //grava terceiro arquivo, por cnpj-numero da nfe

                    tcId = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + giNumeroNfse.ToString();

                    // Same content under the CNPJ.note-number key, for the note-number
                    // consultation.
                    wr = new StreamWriter(CaminhoLote("lotes", tcId));
                    wr.WriteLine(Int64.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero));
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie);
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo.ToString());
                    wr.WriteLine(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(ldDate.ToString("yyyy-MM-ddTHH:mm:ss"));
                    wr.WriteLine(giNumeroNfse);
                    wr.WriteLine(xmlNodeListCodigoVerificacao[0].InnerText);
                    wr.WriteLine(gsXmlPrefeitura);
                    wr.Close();

                    // The stored note number is reported as NumeroLote and the RPS issue date as
                    // DataRecebimento. The service protocol is passed back unchanged.
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + giNumeroNfse + "</NumeroLote><DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + xmlNodeListProtocolo[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
                }
                //erro na nota
                else
                {
                    XmlNodeList xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    // Logs how many MensagemRetorno elements were found and the text of the first
                    // one before the list is rebuilt.
                    Log.WriteLine("Lista erros : " + xmlNodeListMensagemRetorno.Count +  "|" + (xmlNodeListMensagemRetorno.Count > 0 ? xmlNodeListMensagemRetorno[0].InnerText : ""));

                    if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
                    {

                        for (int i = 0; i < xmlNodeListMensagemRetorno.Count; i++)
                        {
                            XmlNode oNo = xmlNodeListMensagemRetorno[i];
                            Log.WriteLine("erro: " + oNo.InnerText);
                            string cod = "";
                            string mensagem = "";
                            string correcao = "";

                            foreach (XmlNode oNoRetorno in oNo.ChildNodes)
                            {
                                if (oNoRetorno.LocalName.Equals("Codigo"))
                                    cod = oNoRetorno.InnerText;
                                else if (oNoRetorno.LocalName.Equals("Mensagem"))
                                    mensagem = oNoRetorno.InnerText;
                                else if (oNoRetorno.LocalName.Equals("Correcao"))
                                    correcao = oNoRetorno.InnerText;
                            }
                            lsListaErro = lsListaErro + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") + "</MensagemRetorno>";

                        }
                    }
                    resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + lsListaErro + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
                }
            }
            catch
            {
                // Any failure after the call, including a missing element or a failed file write,
                // yields a fixed E98 that points to the log. The raw reply was logged before the
                // try.
                resposta = "<EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E98</Codigo><Mensagem>Erro de execção na respota do envio do lote</Mensagem><Correcao>Verificar o log para identificação do retorno da prefeitura</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }
        }

        /// <summary>
        /// Answers a lote consultation from the file written at issue time under CNPJ and protocol,
        /// without contacting the service. A missing file makes the StreamReader constructor throw
        /// FileNotFoundException to the caller.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroConsultarLoteRps " + VERSAO);
            // CNPJ C with protocol '15.A', as returned by the substitution path, opens 'C.15.A'. A
            // service protocol 'P123' opens 'C.P123'.
            string lsProtocolo = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
            StreamReader sr = new StreamReader(CaminhoLote("lotes", lsProtocolo));

            //Copia Dados Antigos
            string lsIdentificacao1 = sr.ReadLine();
            // The seven data lines are RPS number, series, type, RPS issue date, write time, note
            // number and verification code. The eighth line is either the first line of the raw
            // reply or, for a substitution, the extra value.
            string lsIdentificacao2 = sr.ReadLine();
            string lsIdentificacao3 = sr.ReadLine();
            string lsIdentificacao4 = sr.ReadLine();
            string lsIdentificacao5 = sr.ReadLine();
            string lsIdentificacao6 = sr.ReadLine();
            string lsIdentificacao7 = sr.ReadLine();
            string lsIdentificacao7a = sr.ReadLine();

            try
            {
                // If the eighth line starts with '<', it is put back in front of the rest of the
                // file to rebuild the raw reply. Otherwise only the text after it counts as the
                // reply. A failure here leaves gsXmlPrefeitura and gsNumeroNota as they were.
                gsXmlPrefeitura = (lsIdentificacao7a.StartsWith("<") ? lsIdentificacao7a + Environment.NewLine : "") + sr.ReadToEnd();
                gsNumeroNota = lsIdentificacao6;
            }
            catch
            {

            }
            string lsSubstituta = "";
            // An eighth line that does not start with '<' becomes an NfseSubstituida element,
            // placed after DataEmissao in the answer.
            if (!lsIdentificacao7a.StartsWith("<"))
            {
                lsSubstituta = "<NfseSubstituida>" + lsIdentificacao7a + "</NfseSubstituida>";
            }

            sr.Close();

            // The answer is rebuilt from the file with fixed Situacao 4 and Rps Status 0. The RPS
            // issue date is reused as Competencia. The note's DataEmissao is the local time when
            // the file was written.
            resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<Situacao>4</Situacao>" +
                        "<ListaNfse>" +
                        "<CompNfse>" +
                        "<Nfse>" +
                        "<InfNfse>" +
                        "<Numero>" + lsIdentificacao6 + "</Numero>" +
                        "<CodigoVerificacao>" + lsIdentificacao7 + "</CodigoVerificacao>" +
                        "<DataEmissao>" + lsIdentificacao5 + "</DataEmissao>" +
                        lsSubstituta +
                        "<DeclaracaoPrestacaoServico>" +
                        "<InfDeclaracaoPrestacaoServico>" +
                        "<Rps>" +
                        "<IdentificacaoRps>" +
                        "<Numero>" + lsIdentificacao1 + "</Numero>" +
                        "<Serie>" + lsIdentificacao2 + "</Serie>" +
                        "<Tipo>" + lsIdentificacao3 + "</Tipo>" +
                        "</IdentificacaoRps>" +
                        "<DataEmissao>" + lsIdentificacao4 + "</DataEmissao>" +
                        " <Status>0</Status>" +
                        "</Rps>" +
                        "<Competencia>" + lsIdentificacao4 + "</Competencia>" +
                        " </InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                        "</Nfse>" +
                        "</CompNfse>" +
                        "</ListaNfse>" +
                        "</ConsultarLoteRpsResposta>";

            // The raw reply is passed to GravaXmlPrefeitura, keyed by CNPJ and note number, only
            // when a note number was set.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }

        }

        /// <summary>
        /// Answers an RPS consultation from the file keyed by CNPJ, RPS number and series, built
        /// the same way as at issue time, without contacting the service.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroConsultarNfseRps " + VERSAO);
            // RPS '0015' with series 'A' for CNPJ C opens 'C.15.A'. Int64.Parse drops leading
            // zeros, so padding does not matter, and a non-numeric number throws FormatException.
            string lsProtocolo = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + Int64.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero).ToString() + "." + envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;
            StreamReader sr = new StreamReader(CaminhoLote("lotes", lsProtocolo));

            //Copia Dados Antigos
            string lsIdentificacao1 = sr.ReadLine();
            string lsIdentificacao2 = sr.ReadLine();
            string lsIdentificacao3 = sr.ReadLine();
            string lsIdentificacao4 = sr.ReadLine();
            string lsIdentificacao5 = sr.ReadLine();
            string lsIdentificacao6 = sr.ReadLine();
            string lsIdentificacao7 = sr.ReadLine();
            string lsIdentificacao7a = sr.ReadLine();

            try
            {
                // Same raw-reply rebuild as the lote consultation: an eighth line starting with
                // '<' is the reply's first line.
                gsXmlPrefeitura = (lsIdentificacao7a.StartsWith("<") ? lsIdentificacao7a + Environment.NewLine : "") + sr.ReadToEnd();
                gsNumeroNota = lsIdentificacao6;
            }
            catch
            {
            }
            string lsSubstituta = "";
            if (!lsIdentificacao7a.StartsWith("<"))
            {
                lsSubstituta = "<NfseSubstituida>" + lsIdentificacao7a + "</NfseSubstituida>";
            }

            sr.Close();

            // Same note body as the lote consultation, but under the ConsultarNfseRpsResposta root
            // and without Situacao or ListaNfse.
            resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<CompNfse>" +
                        "<Nfse>" +
                        "<InfNfse>" +
                        "<Numero>" + lsIdentificacao6 + "</Numero>" +
                        "<CodigoVerificacao>" + lsIdentificacao7 + "</CodigoVerificacao>" +
                        "<DataEmissao>" + lsIdentificacao5 + "</DataEmissao>" +
                        lsSubstituta +
                        "<DeclaracaoPrestacaoServico>" +
                        "<InfDeclaracaoPrestacaoServico>" +
                        "<Rps>" +
                        "<IdentificacaoRps>" +
                        "<Numero>" + lsIdentificacao1 + "</Numero>" +
                        "<Serie>" + lsIdentificacao2 + "</Serie>" +
                        "<Tipo>" + lsIdentificacao3 + "</Tipo>" +
                        "</IdentificacaoRps>" +
                        "<DataEmissao>" + lsIdentificacao4 + "</DataEmissao>" +
                        " <Status>0</Status>" +
                        "</Rps>" +
                        "<Competencia>" + lsIdentificacao4 + "</Competencia>" +
                        " </InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                        "</Nfse>" +
                        "</CompNfse>" +
                        "</ConsultarNfseRpsResposta>";

            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Answers a note-range consultation from the file keyed by CNPJ and stored note number.
        /// Only NumeroNfseInicial selects the file.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroConsultarNfse " + VERSAO);
            // When the trimmed initial number is longer than 11 characters, the first four
            // characters of the untrimmed value are dropped, so '999900000042' becomes '00000042'.
            // Shorter values are used whole.
            string lsNroNota = envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Trim().Length > 11 ? envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(4) : envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial;
            // int.Parse strips leading zeros, so '00000042' opens 'C.42', the name written with
            // the stored note number. Values beyond the Int32 range throw OverflowException.
            string lsProtocolo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + "." + int.Parse(lsNroNota).ToString();
            StreamReader sr = new StreamReader(CaminhoLote("lotes", lsProtocolo));

            //Copia Dados Antigos
            string lsIdentificacao1 = sr.ReadLine();
            string lsIdentificacao2 = sr.ReadLine();
            string lsIdentificacao3 = sr.ReadLine();
            string lsIdentificacao4 = sr.ReadLine();
            string lsIdentificacao5 = sr.ReadLine();
            string lsIdentificacao6 = sr.ReadLine();
            string lsIdentificacao7 = sr.ReadLine();
            string lsIdentificacao7a = sr.ReadLine();

            try
            {
                // Same raw-reply rebuild and gsNumeroNota assignment as the other two
                // consultations.
                gsXmlPrefeitura = (lsIdentificacao7a.StartsWith("<") ? lsIdentificacao7a + Environment.NewLine : "") + sr.ReadToEnd();
                gsNumeroNota = lsIdentificacao6;
            }
            catch
            {
            }
            string lsSubstituta = "";
            if (!lsIdentificacao7a.StartsWith("<"))
            {
                lsSubstituta = "<NfseSubstituida>" + lsIdentificacao7a + "</NfseSubstituida>";
            }

            sr.Close();

            //Codigo Verificação
            resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaNfse>" +
                        "<CompNfse>" +
                        "<Nfse>" +
                        "<InfNfse>" +
                        "<Numero>" + lsIdentificacao6 + "</Numero>" +
                        "<CodigoVerificacao>" + lsIdentificacao7 + "</CodigoVerificacao>" +
                        "<DataEmissao>" + lsIdentificacao5 + "</DataEmissao>" +
                        lsSubstituta +
                        "<DeclaracaoPrestacaoServico>" +
                        "<InfDeclaracaoPrestacaoServico>" +
                        "<Rps>" +
                        "<IdentificacaoRps>" +
                        "<Numero>" + lsIdentificacao1 + "</Numero>" +
                        "<Serie>" + lsIdentificacao2 + "</Serie>" +
                        "<Tipo>" + lsIdentificacao3 + "</Tipo>" +
                        "</IdentificacaoRps>" +
                        "<DataEmissao>" + lsIdentificacao4 + "</DataEmissao>" +
                        " <Status>0</Status>" +
                        "</Rps>" +
                        "<Competencia>" + lsIdentificacao4 + "</Competencia>" +
                        " </InfDeclaracaoPrestacaoServico>" +
                        "</DeclaracaoPrestacaoServico>" +
                        "</InfNfse>" +
                        "</Nfse>" +
                        "</CompNfse>" +
                        "</ListaNfse>" +
                        "</ConsultarNfseFaixaResposta>";

            // GravaXmlPrefeituraConsulta receives the note number read from the file together with
            // the rebuilt raw reply.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels a note on the service and maps its reply to a CancelarNfseResposta. Unlike the
        /// send methods, nothing here is inside a try, so an unreadable reply or a missing element
        /// throws to the caller.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_govdigitalws_rtc BeltaroCancelarNfse " + VERSAO);
            // Loads the offset for the CNPJ of the note being cancelled. ConverteCancelarNfseEnvio
            // adds it to the note number, and the reply handling subtracts it again.
            FormatacaoNumero(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, ref giFormatacaoNumero);
            // Converte o objeto para o namespace Interno

            CancelarNfseEnvio cancelarNfse = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            // Recupera o XML do objeto gerado
            Stream memStream = new MemoryStream(512000);
            // Serializes the converted request into a memory stream and copies it out as UTF-8
            // text, as the send methods do.
            XmlSerializer x = new XmlSerializer(typeof(CancelarNfseEnvio));
            x.Serialize(memStream, cancelarNfse);
            memStream.Seek(0, SeekOrigin.Begin);
            Byte[] bArray = new byte[memStream.Length];
            memStream.Read(bArray, 0, Convert.ToInt32(memStream.Length));
            string xmlcancelarNfse = System.Text.Encoding.UTF8.GetString(bArray);
            // Every 'calcelamento' in the serialized text is rewritten before the document is
            // parsed and signed, so the signature covers the rewritten text.
            xmlcancelarNfse = xmlcancelarNfse.Replace("calcelamento", "cancelamento");
            Log.WriteLine("ENVIO convertido" + "\r\n" + xmlcancelarNfse);

            // Criar o documento XML
            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmlcancelarNfse);

            // Without a certificate the string keeps the unsigned serialization, and that unsigned
            // document is the one validated below.
            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmldoc);
                xmlcancelarNfse = xmldoc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado" + "\r\n" + xmlcancelarNfse);
            // Validation runs on the same document whose text is sent.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_govdigitalws_rtc.xsd", xmldoc);

            // Envia XML de cancelamento
            NfseServiceImplPctuService nfseGovdigitalwsRtcWS = new NfseServiceImplPctuService();
            nfseGovdigitalwsRtcWS.Url = url;

            System.Net.ServicePointManager.Expect100Continue = false;
            SecurityProtocolType securityProtocolType = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;
            System.Net.ServicePointManager.SecurityProtocol = securityProtocolType;

            if (url.StartsWith("https"))
            {
                nfseGovdigitalwsRtcWS.ClientCertificates.Add(certificado);
            }

            // Called outside any try, so SOAP faults and network errors propagate to the caller.
            string lsResposta = nfseGovdigitalwsRtcWS.CancelarNfse(CABECALHO, xmlcancelarNfse);
            Log.WriteLine("RESPOSTA" + "\r\n" + lsResposta);
            gsXmlPrefeitura = lsResposta;
            // Deletes this exact pair of namespace declarations, then the ns2 and ns3 prefixes, so
            // that GetElementsByTagName with bare names finds the elements.
            lsResposta = lsResposta.Replace("xmlns=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns2=\"http://www.abrasf.org.br/nfse.xsd\"", "");
            lsResposta = lsResposta.Replace("ns2:", "");
            lsResposta = lsResposta.Replace("ns3:", "");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(lsResposta);
            XmlNodeList xmlNodeListMensagemRetorno = null;

            // Any MensagemRetorno, matched by bare name, counts as failure and suppresses the
            // confirmation.
            xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno");

            //verifica se deu erro na resposta para nao montar o XML de retorno
            if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
            {
                // retornaMesagemRetorno parses the cleaned reply again and concatenates each
                // message's Codigo, Mensagem and optional Correcao.
                string retornoMensagem = retornaMesagemRetorno(lsResposta);

                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + retornoMensagem + "</ListaMensagemRetorno></CancelarNfseResposta>";
            }
            else
            {
                // Each confirmation field comes from the first element of that name in document
                // order. If any of them is missing, the indexer returns null and the access below
                // throws.
                XmlNodeList xmlNodeListNumero = xmlDoc.GetElementsByTagName("Numero");
                XmlNodeList xmlNodeListCnpj = xmlDoc.GetElementsByTagName("Cnpj");
                XmlNodeList xmlNodeListInscricaoMunicipal = xmlDoc.GetElementsByTagName("InscricaoMunicipal");
                XmlNodeList xmlNodeListCodigoCancelamento = xmlDoc.GetElementsByTagName("CodigoCancelamento");
                XmlNodeList xmlNodeListCodigoMunicipio = xmlDoc.GetElementsByTagName("CodigoMunicipio");
                XmlNodeList xmlNodeListDataHora = xmlDoc.GetElementsByTagName("DataHora");

                //Verifica formatacao do numero
                if (FunGenericas.CarregaParamNumeroNotaPrefeitura(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                    giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText);
                else
                    giNumeroNfse = Int64.Parse(xmlNodeListNumero[0].InnerText) - giFormatacaoNumero;
                // The number saved with the raw reply is the service's value, without the offset
                // removed.
                gsNumeroNota = xmlNodeListNumero[0].InnerText;

                //Retorna XML da Prefeitura
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                "<RetCancelamento>" +
                "<NfseCancelamento versao=\"2.01\">" +
                "<Confirmacao>" +
                "<Pedido>" +
                "<InfPedidoCancelamento>" +
                "<IdentificacaoNfse>" +
                "<Numero>" + giNumeroNfse.ToString() + "</Numero>" +
                "<CpfCnpj>" +
                "<Cnpj>" + xmlNodeListCnpj[0].InnerText + "</Cnpj>" +
                "</CpfCnpj>" +
                "<InscricaoMunicipal>" + xmlNodeListInscricaoMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                "<CodigoMunicipio>" + xmlNodeListCodigoMunicipio[0].InnerText + "</CodigoMunicipio>" +
                "</IdentificacaoNfse>" +
                "<CodigoCancelamento>" + xmlNodeListCodigoCancelamento[0].InnerText + "</CodigoCancelamento>" +
                "</InfPedidoCancelamento>" +
                "</Pedido>" +
                "<DataHora>" + xmlNodeListDataHora[0].InnerText + "</DataHora>" +
                "</Confirmacao>" +
                "</NfseCancelamento>" +
                "</RetCancelamento>" +
                "</CancelarNfseResposta>";

            }

            // GravaXmlPrefeituraCancelamento runs whenever gsNumeroNota is non-empty. It receives
            // the reply as received, before prefix stripping.
            if (gsNumeroNota != "")
            {
                GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }

        }

        /// <summary>
        /// Builds one SubstituicaoNfse from a batch: a cancellation request for the note the
        /// replaced RPS produced, plus the new declaration. The wrapper, the cancellation request
        /// and the declaration all take the batch's NumeroLote as Id.
        /// </summary>
        private SubstituirNfseEnvio ConverteSubstituirNfse(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            SubstituirNfseEnvio ret = new SubstituirNfseEnvio();

            ret.SubstituicaoNfse = new SubstituirNfseEnvioSubstituicaoNfse();
            ret.SubstituicaoNfse.Id = orig.LoteRps.NumeroLote;
            ret.SubstituicaoNfse.Pedido = new tcPedidoCancelamento();
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            // The note's municipality comes from the first RPS's service municipality. The CNPJ
            // and municipal registration come from the batch header.
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;

            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2; //Erro na Emissão
            ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.Id = orig.LoteRps.NumeroLote;

            ret.SubstituicaoNfse.Rps = new tcDeclaracaoPrestacaoServico();
            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Id = orig.LoteRps.NumeroLote;
            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
            // RpsSubstituido is always created. Every RPS in the batch must carry RpsSubstituido,
            // or the loop throws when it reads the replaced number.
            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new tcIdentificacaoRps();

            // Each iteration writes into the same single declaration and cancellation objects, so
            // with more than one RPS only the last one's data survives.
            for (int i = 0; i < orig.LoteRps.QuantidadeRps; i++)
            {
                // BuscaNfCancelar opens the lote file of the replaced RPS, keyed by CNPJ, number
                // without leading zeros and series, and returns its sixth line, the stored note
                // number. A missing file throws FileNotFoundException.
                ret.SubstituicaoNfse.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = BuscaNfCancelar(orig.LoteRps.CpfCnpj.Item, orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero, orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie);
                nfsetipos.tcInfRps infrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infprest = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                // The RPS number is copied as given. The FormatacaoNumero offset that
                // ConverteEnviarLoteRpsEnvio adds is not applied in this request.
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = infrps.IdentificacaoRps.Numero;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = infrps.IdentificacaoRps.Serie;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = infrps.IdentificacaoRps.Tipo;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.DataEmissao = infrps.DataEmissao;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.Status = infrps.Status;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = infrps.RpsSubstituido.Numero;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = infrps.RpsSubstituido.Serie;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = infrps.RpsSubstituido.Tipo;

                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Competencia = infprest.Competencia;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = infprest.RegimeEspecialTributacaoSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infprest.RegimeEspecialTributacao;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = infprest.OptanteSimplesNacional;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.IncentivoFiscal = infprest.IncentivoFiscal;

                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();
                nfsetipos.tcDadosServico infserv = infprest.Servico;
                nfsetipos.tcValoresDeclaracaoServico infvalores = infprest.Servico.Valores;

                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = infvalores.ValorServicos;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = infvalores.ValorDeducoesSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = infvalores.ValorDeducoes;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = infvalores.ValorPisSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = infvalores.ValorPis;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = infvalores.ValorCofinsSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = infvalores.ValorCofins;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = infvalores.ValorInssSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = infvalores.ValorInss;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = infvalores.ValorIrSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = infvalores.ValorIr;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = infvalores.ValorCsllSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = infvalores.ValorCsll;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = infvalores.OutrasRetencoesSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = infvalores.OutrasRetencoes;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = infvalores.ValorIssSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = infvalores.ValorIss;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = infvalores.AliquotaSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = infvalores.Aliquota;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = infvalores.DescontoIncondicionadoSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = infvalores.DescontoIncondicionado;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = infvalores.DescontoCondicionadoSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = infvalores.DescontoCondicionado;

                // CST is trimmed and gets an 'Item' prefix unless it already starts with one in
                // any case, then it is parsed ignoring case, so ' 08 ' becomes Item08. A value
                // with no matching member falls back to Item00. An empty CST leaves the field at
                // its default.
                string cst = infserv.CST;
                if (!string.IsNullOrEmpty(cst))
                {
                    cst = cst.Trim();
                    if (!cst.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                        cst = "Item" + cst;

                    try
                    {
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.CST = (tsTipoCST)Enum.Parse(typeof(tsTipoCST), cst, true);
                    }
                    catch
                    {
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.CST = tsTipoCST.Item00;
                    }
                }

                // tpRetPisCofins loses any leading 'Item' and then gets it back, so 'X' and
                // 'itemX' both become 'ItemX'. There is no try here, so an unknown value throws
                // out of the conversion.
                string lsTpRetPisCofins = infserv.tpRetPisCofins;

                if (!string.IsNullOrEmpty(lsTpRetPisCofins))
                {
                    lsTpRetPisCofins = lsTpRetPisCofins.Trim();
                    if (lsTpRetPisCofins.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                        lsTpRetPisCofins = lsTpRetPisCofins.Substring(4);

                    ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Valores.TpRetPisCofins = (tsTipoRetPISCofins)Enum.Parse(typeof(tsTipoRetPISCofins), "Item" + lsTpRetPisCofins, true);
                }

                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.IssRetido = infserv.IssRetido;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = infserv.ResponsavelRetencaoSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = infserv.ResponsavelRetencao;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = infserv.ItemListaServico;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = infserv.CodigoCnaeSpecified;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = infserv.CodigoCnae;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = infserv.CodigoTributacaoMunicipio;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.Discriminacao = infserv.Discriminacao;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = infserv.CodigoMunicipio;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.CodigoPais = infserv.CodigoPais;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = infserv.ExigibilidadeISS;
                // The incidence municipality is set to the service municipality, with its
                // Specified flag on so that it is serialized.
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = infserv.CodigoMunicipio;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = infserv.NumeroProcesso;

                // The Prestador identification comes from each RPS, not from the batch header.
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = infprest.Prestador.InscricaoMunicipal;
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new tcCpfCnpj();
                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = infprest.Prestador.CpfCnpj.Item;

                //pessoa estrangeira deve conter a tag IdentificacaoTomador vazia
                string lsEstrangeiro = "N";

                //verifica se a pessoa é estrangeira analisando o estado passado
                if (infprest.Tomador != null)
                {
                    if (infprest.Tomador.Endereco != null)
                    {
                        // A tomador whose address Uf is 'EX', in any case, counts as foreign, and
                        // its IdentificacaoTomador is left out entirely. An address with a null Uf
                        // throws here.
                        if (infprest.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            lsEstrangeiro = "S";
                        }
                    }

                    Log.WriteLine("Estrangeiro=> " + lsEstrangeiro);
                    //se nao for estrangeiro ira preencher CPF ou CNPJ
                    ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    if (lsEstrangeiro.Equals("N"))
                    {
                        if (infprest.Tomador.IdentificacaoTomador != null)
                        {
                            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                            if (infprest.Tomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = infprest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                                ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item = infprest.Tomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal = infprest.Tomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }

                    // RazaoSocial is copied for foreign and domestic tomadores alike.
                    ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial = infprest.Tomador.RazaoSocial;

                    if (infprest.Tomador.Endereco != null)
                    {
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco = new tcEndereco();
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco = infprest.Tomador.Endereco.Endereco;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero = infprest.Tomador.Endereco.Numero;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento = infprest.Tomador.Endereco.Complemento;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro = infprest.Tomador.Endereco.Bairro;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified = infprest.Tomador.Endereco.CodigoMunicipioSpecified;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio = infprest.Tomador.Endereco.CodigoMunicipio;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf = infprest.Tomador.Endereco.Uf;
                    }

                    if (infprest.Tomador.Contato != null)
                    {
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato = new tcContato();
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email = infprest.Tomador.Contato.Email;
                        ret.SubstituicaoNfse.Rps.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone = infprest.Tomador.Contato.Telefone;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Copies the caller's batch into the proxy's types, adds the offset to each RPS number and
        /// adjusts tax fields according to configuration. QuantidadeRps sizes the output and drives
        /// the loop, so the source ListaRps must hold at least that many entries.
        /// </summary>
        private EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig)
        {
            EnviarLoteRpsEnvio ret = new EnviarLoteRpsEnvio();
            ret.LoteRps = new tcLoteRps();
            // The batch version is fixed at 2.01 regardless of the input.
            ret.LoteRps.versao = "2.01";
            ret.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            ret.LoteRps.CpfCnpj = new tcCpfCnpj();
            ret.LoteRps.CpfCnpj.Item = orig.LoteRps.CpfCnpj.Item;
            ret.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            ret.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            ret.LoteRps.ListaRps = new tcDeclaracaoPrestacaoServico[ret.LoteRps.QuantidadeRps];

            //Converte Notas
            for (int i = 0; i < ret.LoteRps.QuantidadeRps; i++)
            {
                ret.LoteRps.ListaRps[i] = new tcDeclaracaoPrestacaoServico();

                nfsetipos.tcInfRps infrps = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                nfsetipos.tcInfDeclaracaoPrestacaoServico infprest = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Competencia = infprest.Competencia;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional = infprest.OptanteSimplesNacional;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.IncentivoFiscal = infprest.IncentivoFiscal;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao = infprest.RegimeEspecialTributacao;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified = infprest.RegimeEspecialTributacaoSpecified;
                // The Id set here from the source RPS is replaced a few lines below by the offset
                // number, and that later value is the one serialized.
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = infrps.Id;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.DataEmissao = infrps.DataEmissao;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                // With an offset of 1000000, RPS '15' becomes 1000015, which is used as the
                // declaration Id and the RPS Numero. The reply handling later subtracts the same
                // offset.
                giNumeroRPS = Int64.Parse(infrps.IdentificacaoRps.Numero) + giFormatacaoNumero;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Id = giNumeroRPS.ToString();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = giNumeroRPS.ToString();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie = infrps.IdentificacaoRps.Serie;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo = infrps.IdentificacaoRps.Tipo;
                // NumeroLote ends up as the last RPS's offset number. LoteRps.Id is overwritten by
                // the source batch Id at the end of each iteration, so the source Id is the one
                // serialized. With QuantidadeRps 0, NumeroLote keeps the source value and Id stays
                // unset.
                ret.LoteRps.NumeroLote = giNumeroRPS.ToString();
                ret.LoteRps.Id = giNumeroRPS.ToString();
                // RpsSubstituido is copied only when present. The batch send later detects it by
                // searching the serialized text for that name.
                if (infrps.RpsSubstituido != null)
                {
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido = new tcIdentificacaoRps();
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Numero = infrps.RpsSubstituido.Numero;
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Serie = infrps.RpsSubstituido.Serie;
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.RpsSubstituido.Tipo = infrps.RpsSubstituido.Tipo;
                }
                ret.LoteRps.Id = orig.LoteRps.Id;

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps.Status = infrps.Status;

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico = new tcDadosServico();
                nfsetipos.tcDadosServico infserv = infprest.Servico;
                nfsetipos.tcValoresDeclaracaoServico infvalores = infprest.Servico.Valores;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores = new tcValoresDeclaracaoServico();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorServicos = infvalores.ValorServicos;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionado = infvalores.DescontoCondicionado;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoCondicionadoSpecified = infvalores.DescontoCondicionadoSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionado = infvalores.DescontoIncondicionado;

                // CST is normalised as in the substitution conversion: an 'Item' prefix is added
                // when missing, the value is parsed ignoring case, and Item00 is the fallback.
                string cst = infserv.CST;
                if (!string.IsNullOrEmpty(cst))
                {
                    cst = cst.Trim();

                    if (!cst.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                        cst = "Item" + cst;

                    try
                    {
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST = (tsTipoCST)Enum.Parse(typeof(tsTipoCST), cst, true);
                    }
                    catch
                    {
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST = tsTipoCST.Item00;
                    }
                }

                // CST is serialized only when both ValorPis and ValorCofins are non-zero. For
                // example, PIS 1.65 with COFINS 0 leaves it out.
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CSTSpecified = false;

                if (infvalores.ValorPis != 0 && infvalores.ValorCofins != 0)
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CSTSpecified = true;

                // TpRetPisCofins starts unspecified. It becomes specified only when it parses and
                // CST is none of Item00, Item08 or Item09. A parse failure keeps it unspecified
                // instead of throwing.
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.TpRetPisCofinsSpecified = false;

                string lsTpRetPisCofins = infserv.tpRetPisCofins;

                if (!string.IsNullOrEmpty(lsTpRetPisCofins))
                {
                    Log.WriteLine("entrei 1 - " + lsTpRetPisCofins);
                    lsTpRetPisCofins = lsTpRetPisCofins.Trim();

                    if (lsTpRetPisCofins.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                        lsTpRetPisCofins = lsTpRetPisCofins.Substring(4);

                    try
                    {
                        Log.WriteLine("entrei 2 - " + lsTpRetPisCofins);
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.TpRetPisCofins = (tsTipoRetPISCofins)Enum.Parse(typeof(tsTipoRetPISCofins), "Item" + lsTpRetPisCofins, true);
                        Log.WriteLine("entrei 3 - " + ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST);
                        if (ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST != tsTipoCST.Item00 && ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST != tsTipoCST.Item08 && ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.CST != tsTipoCST.Item09)
                        {
                            ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.TpRetPisCofinsSpecified = true;
                        }
                    }
                    catch
                    {
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.TpRetPisCofinsSpecified = false;
                    }
                }

                // The remaining value fields and their Specified flags are copied one to one,
                // before the ISS adjustments below can override them.
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.DescontoIncondicionadoSpecified = infvalores.DescontoIncondicionadoSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoes = infvalores.OutrasRetencoes;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.OutrasRetencoesSpecified = infvalores.OutrasRetencoesSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofins = infvalores.ValorCofins;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCofinsSpecified = infvalores.ValorCofinsSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsll = infvalores.ValorCsll;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorCsllSpecified = infvalores.ValorCsllSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoes = infvalores.ValorDeducoes;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorDeducoesSpecified = infvalores.ValorDeducoesSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInss = infvalores.ValorInss;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorInssSpecified = infvalores.ValorInssSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIr = infvalores.ValorIr;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIrSpecified = infvalores.ValorIrSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPis = infvalores.ValorPis;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorPisSpecified = infvalores.ValorPisSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = infvalores.Aliquota;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = infvalores.AliquotaSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = infvalores.ValorIss;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = infvalores.ValorIssSpecified;

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido = infserv.IssRetido;

                //verifica se a prefeitura quer que sete a tag iss - simplesnaciona caso o prestador do servico seja optante pelo sn
                string lsSimplesNacAliqISS;
                string lsRetencao;

                // Applies only when OptanteSimplesNacional is 1. A configured simplesNacAliqISS
                // replaces Aliquota and omits ValorIss. Otherwise naoEnviaTagIssAliq set to 'sim'
                // omits both the ISS value and the rate. simplesNacAliqISS wins when both options
                // are set.
                if (ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional.Equals(1))
                {
                    lsSimplesNacAliqISS = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "simplesNacAliqISS").Trim().ToLower();
                    lsRetencao = FunGenericas.BuscaComplementosConfigurador(orig.LoteRps.CpfCnpj.Item, "naoEnviaTagIssAliq").Trim().ToLower();

                    if (!string.IsNullOrEmpty(lsSimplesNacAliqISS))
                    {
                        // Convert.ToDecimal uses the current culture, so the configured rate must
                        // use that culture's decimal separator. Aliquota keeps the Specified flag
                        // copied from the source.
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = Convert.ToDecimal(lsSimplesNacAliqISS);
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                    }
                    else if (lsRetencao.Equals("sim"))
                    {
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                        ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                    }
                }

                // When OptanteSimplesNacional and IssRetido are both 2, the ISS value and rate are
                // zeroed and omitted. This runs after the block above, on the already adjusted
                // values.
                if (ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.OptanteSimplesNacional.Equals(2) && ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.IssRetido.Equals(2))
                {
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIss = 0;
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.Aliquota = 0;
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.ValorIssSpecified = false;
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Valores.AliquotaSpecified = false;
                }

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoPais = infserv.CodigoPais;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnae = infserv.CodigoCnae;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoCnaeSpecified = infserv.CodigoCnaeSpecified;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoMunicipio = infserv.CodigoMunicipio;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoTributacaoMunicipio = infserv.CodigoTributacaoMunicipio;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.Discriminacao = infserv.Discriminacao;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = infserv.ExigibilidadeISS;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ItemListaServico = infserv.ItemListaServico;

                // The incidence and provision municipalities are both set to the service
                // municipality, and the provision country to CodigoPais, with their Specified
                // flags on.
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidenciaSpecified = true;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioIncidencia = infserv.CodigoMunicipio;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioPrestacao = infserv.CodigoMunicipio;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.MunicipioPrestacaoSpecified = true;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.PaisPrestacao = infserv.CodigoPais;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CodigoNBS = infserv.CodigoNbs;
                // The IBS/CBS fields are copied only when IBSCBS exists. The classification also
                // needs valores.trib.gIBSCBS to be present, or it throws.
                if (infprest.IBSCBS != null)
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CIndOp = infprest.IBSCBS.cIndOp;
                if (infprest.IBSCBS != null)
                    ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.CClassTribReg = infprest.IBSCBS.valores.trib.gIBSCBS.cClassTrib;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.NumeroProcesso = infserv.NumeroProcesso;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencao = infserv.ResponsavelRetencao;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Servico.ResponsavelRetencaoSpecified = infserv.ResponsavelRetencaoSpecified;

                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador = new tcIdentificacaoPrestador();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj = new tcCpfCnpj();
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = infprest.Prestador.CpfCnpj.Item;
                ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal = infprest.Prestador.InscricaoMunicipal;

                //pessoa estrangeira deve conter a tag IdentificacaoTomador vazia
                string lsEstrangeiro = "N";
                tcDadosTomador retTomador;
                if (infprest.Tomador != null)
                {
                    // The output Tomador is created only when the source has one. retTomador
                    // refers to the same object for the copies below.
                    retTomador = ret.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Tomador = new tcDadosTomador();
                    nfsetipos.tcDadosTomador inftomador = infprest.Tomador;

                    if (infprest.Tomador.Endereco != null)
                    {
                        // A Uf of 'EX' in any case marks the tomador as foreign, and
                        // IdentificacaoTomador is then omitted. A null Uf on a present address
                        // throws.
                        if (infprest.Tomador.Endereco.Uf.ToUpper().Equals("EX"))
                        {
                            lsEstrangeiro = "S";
                        }
                    }

                    Log.WriteLine("Estrangeiro=> " + lsEstrangeiro);

                    //se nao for estrangeiro ira preencher CPF ou CNPJ
                    if (lsEstrangeiro.Equals("N"))
                    {
                        if (inftomador.IdentificacaoTomador != null)
                        {
                            retTomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                            if (inftomador.IdentificacaoTomador.CpfCnpj != null)
                            {
                                retTomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                                retTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = inftomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cpf ? ItemChoiceType.Cpf : ItemChoiceType.Cnpj;
                                retTomador.IdentificacaoTomador.CpfCnpj.Item = inftomador.IdentificacaoTomador.CpfCnpj.Item;
                            }
                            retTomador.IdentificacaoTomador.InscricaoMunicipal = inftomador.IdentificacaoTomador.InscricaoMunicipal;
                        }
                    }

                    retTomador.RazaoSocial = inftomador.RazaoSocial;

                    if (inftomador.Endereco != null)
                    {
                        retTomador.Endereco = new tcEndereco();
                        retTomador.Endereco.Endereco = inftomador.Endereco.Endereco;
                        retTomador.Endereco.Numero = inftomador.Endereco.Numero;

                        // Complemento is assigned only when present. Cep and Uf are copied
                        // alongside the other address fields.
                        if (inftomador.Endereco.Complemento != null) retTomador.Endereco.Complemento = inftomador.Endereco.Complemento;

                        retTomador.Endereco.Bairro = inftomador.Endereco.Bairro;
                        retTomador.Endereco.CodigoMunicipioSpecified = inftomador.Endereco.CodigoMunicipioSpecified;
                        retTomador.Endereco.CodigoMunicipio = inftomador.Endereco.CodigoMunicipio;
                        retTomador.Endereco.Cep = inftomador.Endereco.Cep;
                        retTomador.Endereco.Uf = inftomador.Endereco.Uf;
                    }

                    if (inftomador.Contato != null)
                    {
                        retTomador.Contato = new tcContato();
                        retTomador.Contato.Telefone = inftomador.Contato.Telefone;
                        retTomador.Contato.Email = inftomador.Contato.Email;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Builds the proxy's cancellation request for one note: it converts the note number with
        /// the offset and maps the source cancellation code onto the CMotivo enum. It is public and
        /// also writes giNumeroNfse.
        /// </summary>
        public CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            CancelarNfseEnvio ret = new CancelarNfseEnvio();
            ret.Pedido = new tcPedidoCancelamento();
            ret.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
            ret.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            // The number first goes through FunGenericas.retornaNumeroNfse and Int64.Parse. The
            // offset is added unless CarregaParamNumeroNotaPrefeitura is true, so stored note 42
            // with an offset of 1000000 is sent as 1000042.
            if (FunGenericas.CarregaParamNumeroNotaPrefeitura(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item))
                giNumeroNfse = Int64.Parse(FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero));
            else
                giNumeroNfse = Int64.Parse(FunGenericas.retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero)) + giFormatacaoNumero;
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = giNumeroNfse.ToString();
            ret.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
            // CodigoCancelamento is fixed at 2 regardless of the source code. The source code
            // feeds only CMotivo and XMotivo.
            ret.Pedido.InfPedidoCancelamento.CodigoCancelamento = 2; // Erro na Emissão
            ret.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            // The source code's ToString text is normalised like the other enums: a leading 'Item'
            // is removed and added back, so 'ItemX' or 'X' both map to ItemX. A value with no
            // matching member throws.
            string lsCodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();

            if (!string.IsNullOrEmpty(lsCodigoCancelamento))
            {
                lsCodigoCancelamento = lsCodigoCancelamento.Trim();
                if (lsCodigoCancelamento.StartsWith("Item", StringComparison.OrdinalIgnoreCase))
                    lsCodigoCancelamento = lsCodigoCancelamento.Substring(4);

                ret.Pedido.InfPedidoCancelamento.CMotivo = (tsCodJustCanc)System.Enum.Parse(typeof(tsCodJustCanc), "Item" + lsCodigoCancelamento, true);
            }
            // XMotivo is the fixed text followed by the normalised code, so the reason always
            // names the code that was mapped.
            ret.Pedido.InfPedidoCancelamento.XMotivo = "Nota não efetivada - Motivo: " + lsCodigoCancelamento;
            return ret;

        }

        /// <summary>
        /// Turns a reply containing MensagemRetorno elements, matched by local name, into
        /// concatenated MensagemRetorno fragments for the caller to wrap. A reply without any
        /// returns one fixed 9999 message. The reply must be well-formed XML, or LoadXml throws.
        /// </summary>
        private string retornaMesagemRetorno(String resp)
        {
            string lsListaErro = "";
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(resp);
            XmlNodeList xmlNodeListMensagemRetorno = null;
            xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");

            //verifica se deu erro na resposta para nao montar o XML de retorno
            if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
            {
                string lsMensagemRetorno = xmlNodeListMensagemRetorno[0].FirstChild.Value;

                //verifica xml de retorno
                xmlNodeListMensagemRetorno = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                if (xmlNodeListMensagemRetorno != null && xmlNodeListMensagemRetorno.Count > 0)
                {
                    for (int i = 0; i < xmlNodeListMensagemRetorno.Count; i++)
                    {
                        XmlNode oNo = xmlNodeListMensagemRetorno[i];
                        string cod = "";
                        string mensagem = "";
                        string correcao = "";

                        foreach (XmlNode oNoRetorno in oNo.ChildNodes)
                        {
                            if (oNoRetorno.LocalName.Equals("Codigo"))
                                cod = oNoRetorno.InnerText;
                            else if (oNoRetorno.LocalName.Equals("Mensagem"))
                                mensagem = oNoRetorno.InnerText;
                            else if (oNoRetorno.LocalName.Equals("Correcao"))
                                correcao = oNoRetorno.InnerText;
                        }

                        // Correcao is emitted only when non-blank, the same rule the send methods
                        // apply to their error lists.
                        lsListaErro = lsListaErro + "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + mensagem + "</Mensagem>" + (correcao.Trim().Length > 0 ? "<Correcao>" + correcao + "</Correcao>" : "") + "</MensagemRetorno>";

                    }
                }
                return lsListaErro;
            }
            else
                return "<MensagemRetorno><Codigo>9999</Codigo><Mensagem>Erro XML retorno. Não foi encontrada lista de erros!</Mensagem><Correcao>Verificar Log de resposta da prefeitura</Correcao></MensagemRetorno>";
        }

        /// <summary>
        /// Reads the FormatacaoNumero option for a CNPJ into piIniciar and returns true when it
        /// parses as Int64. When the option is missing, blank or not numeric, it logs the reason,
        /// returns false and leaves piIniciar at 0, so no offset is applied.
        /// </summary>
        private static bool FormatacaoNumero(string psCnpj, ref Int64 piIniciar)
        {
            // Reset first, so a failed parse never leaves the previous CNPJ's offset in the shared
            // field passed by ref.
            piIniciar = 0;

            Log.WriteLine("Verificando formatação do número da prefeitura...");
            string lsName = "FormatacaoNumero";
            string lsParam = "";
            try
            {
                lsParam = FunGenericas.BuscaComplementosConfigurador(psCnpj, lsName).Trim();
                piIniciar = Int64.Parse(lsParam);
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro na formatação do número da Prefeitura: erro na selecao do parametro do xml do Configurador: " + lsName + " - " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Opens the lote file of an RPS, keyed by CNPJ, number without leading zeros and series,
        /// and returns its sixth line, the note number stored at issue time. A shorter file yields
        /// an empty string, and a missing file throws.
        /// </summary>
        private string BuscaNfCancelar(string cnpj, string numRps, string seRps)
        {
            string lsNumNota = "";
            string[] content;
            content = File.ReadAllLines(CaminhoLote("lotes", cnpj + "." + Int64.Parse(numRps).ToString() + "." + seRps));

            for (int i = 0; i < content.Length; i++)
            {
                // Index 5 is the sixth line, which was written from giNumeroNfse when the RPS was
                // issued.
                if (i == 5)
                {
                    Log.WriteLine("Nro NOTA A SER CANCELADA: " + content[i]);
                    lsNumNota = content[i];
                }
            }
            return lsNumNota;
        }

        /// <summary>
        /// Resolves a lote file name inside a folder relative to the current directory and rejects
        /// names that resolve elsewhere. 'C.15.A' under 'lotes' yields the current directory's
        /// lotes/C.15.A. A name such as '../x', or a rooted path, throws ArgumentException.
        /// </summary>
        private static string CaminhoLote(string psPasta, string psNome)
        {
            string lsBase = Path.GetFullPath(psPasta);
            // The trailing separator makes the prefix test exact. Without it, a sibling folder
            // such as 'lotes2' would also start with the base text.
            if (!lsBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                lsBase += Path.DirectorySeparatorChar;
            // The combined path is resolved again so that '..' segments collapse before the prefix
            // test. A rooted psNome replaces the base in Path.Combine and then fails the test.
            string lsCaminho = Path.GetFullPath(Path.Combine(lsBase, psNome));
            if (!lsCaminho.StartsWith(lsBase, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo de lote inválido: " + psNome);
            return lsCaminho;
        }
    } // Fim Classe

} // Fim Namespace
