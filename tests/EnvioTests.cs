/*
 * Tests for the send and query jobs, each run in a fresh Ambiente. Responses are inspected with
 * Ambiente.Valor, and saved files are read through Ambiente.Lote and xmlprefeitura. Several tests
 * send more than once in one Ambiente and change configurador parameters between sends, so each
 * send sees the values set before it. Each send uses a new RPS number (201, 202, …) so that its
 * lote file can be read separately.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using Xunit;

namespace tests
{
    public class EnvioTests
    {
        private static void ConfereTresArquivos(string psResposta, string psRps, string psNfse)
        {
            foreach (string lsNome in new[] { Ambiente.Valor(psResposta, "Protocolo"), psRps + ".A", psNfse })
            {
                string[] linhas = Ambiente.Lote(lsNome).Split('\n');
                Assert.Equal(psRps, linhas[0].Trim());
                Assert.Equal(psNfse, linhas[5].Trim());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EnviarLoteRpsSincrono_EmiteEGravaOsTresArquivos(bool pbAssina)
        {
            using (Ambiente ambiente = new Ambiente())
            {
                string lsResposta = ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"), pbAssina);

                Assert.Equal("1", Ambiente.Valor(lsResposta, "NumeroLote"));
                Assert.Equal("2025-01-07T10:00:00", Ambiente.Valor(lsResposta, "DataRecebimento"));
                ConfereTresArquivos(lsResposta, "101", "1");
                // The synchronous sample also yields note 2, which is recorded in the same 101.A
                // file.
                Assert.Contains("<Numero>2</Numero>", Ambiente.Lote("101.A"));
                // A signed synchronous send must leave three Signature elements in nfse.log, and
                // an unsigned send none.
                Assert.Equal(pbAssina ? 3 : 0, Regex.Matches(File.ReadAllText("nfse.log"), "<Signature xmlns").Count);
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EnviarLoteRps_EmiteEGravaOsTresArquivos(bool pbAssina)
        {
            using (Ambiente ambiente = new Ambiente())
            {
                string lsResposta = ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml"), pbAssina);

                Assert.Equal("2025-01-07T10:00:00", Ambiente.Valor(lsResposta, "DataRecebimento"));
                ConfereTresArquivos(lsResposta, "201", "1");
                // The asynchronous job logs two signatures when signing, and none without.
                Assert.Equal(pbAssina ? 2 : 0, Regex.Matches(File.ReadAllText("nfse.log"), "<Signature xmlns").Count);
            }
        }

        /// <summary>
        /// After one send, resending the same RPS through either job must return the service error
        /// E10 and no Protocolo.
        /// </summary>
        [Fact]
        public void RpsJaEnviado_RespondeComAMensagemDaPrefeitura()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml"));
                foreach (string lsJob in new[] { "EnviarLoteRps", "EnviarLoteRpsSincrono" })
                {
                    string lsResposta = ambiente.Executa(lsJob, Ambiente.Exemplo("EnviarLoteRps.xml"));
                    Assert.Null(Ambiente.Valor(lsResposta, "Protocolo"));
                    Assert.Equal("E10", Ambiente.Valor(lsResposta, "Codigo"));
                    Assert.Contains("RPS já informado", Ambiente.Valor(lsResposta, "Mensagem"));
                }
            }
        }

        [Fact]
        public void Consultas_RespondemDosArquivosEGuardamOXmlDaPrefeitura()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                string lsProtocolo = Ambiente.Valor(ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml")), "Protocolo");
                // Lote files start with plain lines before the XML. Cutting at the first '<'
                // leaves parseable XML from which CodigoVerificacao is read.
                string lsCodigo = Ambiente.Valor(Ambiente.Lote("1").Substring(Ambiente.Lote("1").IndexOf('<')), "CodigoVerificacao");

                // Five queries must all find note 1 with the same verification code: by protocol,
                // by RPS 101 and 0101, and by the number ranges starting at 1 and at 202500000001.
                // After each query, the service reply must be saved as <CNPJ>.1.consulta.xml.
                string[][] consultas =
                {
                    new[] { "ConsultarLoteRps", Ambiente.Exemplo("ConsultarLoteRps.xml", "<Protocolo>1<", "<Protocolo>" + lsProtocolo + "<") },
                    new[] { "ConsultarNfseRps", Ambiente.Exemplo("ConsultarNfseRps.xml") },
                    new[] { "ConsultarNfseRps", Ambiente.Exemplo("ConsultarNfseRps.xml", ">101<", ">0101<") },
                    new[] { "ConsultarNfse", Ambiente.Exemplo("ConsultarNfse.xml") },
                    new[] { "ConsultarNfse", Ambiente.Exemplo("ConsultarNfse.xml", "<NumeroNfseInicial>1<", "<NumeroNfseInicial>202500000001<") },
                };
                foreach (string[] consulta in consultas)
                {
                    string lsResposta = ambiente.Executa(consulta[0], consulta[1]);
                    Assert.Matches("<CompNfse><Nfse><InfNfse><Numero>1</Numero><CodigoVerificacao>" + lsCodigo + "</CodigoVerificacao>", lsResposta);
                    Assert.Contains("<IdentificacaoRps><Numero>101</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", lsResposta);
                    Assert.Contains("<ListaNfse>", File.ReadAllText(Path.Combine("xmlprefeitura", Ambiente.CNPJ + ".1.consulta.xml")));
                }
            }
        }

        [Fact]
        public void FormatacaoNumero_SomaAoRpsESubtraiDaNfseSalvoNumeroNotaPrefeitura()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                // FormatacaoNumero 1000 adds to the RPS number sent (101 becomes 1101) and
                // subtracts from the note number returned (1 becomes 1 − 1000 = −999).
                ambiente.Parametro("FormatacaoNumero", "1000");
                string lsResposta = ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"));
                Assert.Equal("-999", Ambiente.Valor(lsResposta, "NumeroLote"));
                Assert.Contains("<IdentificacaoRps><Numero>1101</Numero>", Ambiente.Lote("101.A"));

                // With NumeroNotaPrefeitura set, the RPS is still offset (201 becomes 1201), but
                // the returned number 3 is not reduced.
                ambiente.Parametro("NumeroNotaPrefeitura", "sim");
                lsResposta = ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml"));
                Assert.Equal("3", Ambiente.Valor(lsResposta, "NumeroLote"));
                Assert.Contains("<IdentificacaoRps><Numero>1201</Numero>", Ambiente.Lote("201.A"));
            }
        }

        /// <summary>
        /// These cases depend on order, because parameters persist. Optante with simplesNacAliqISS
        /// 2.5 sends Aliquota 2.5. Optante with naoEnviaTagIssAliq sends no Aliquota. Optante with
        /// both parameters cleared sends ValorIss 50.00 and Aliquota 5.00. The unchanged sample
        /// (204) sends no ISS tags. With IssRetido 1 (205), both tags are sent.
        /// </summary>
        [Fact]
        public void SimplesNacional_DecideAliquotaEValorIss()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                string lsOptante = "<OptanteSimplesNacional>1<";
                ambiente.Parametro("simplesNacAliqISS", "2.5");
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", "<OptanteSimplesNacional>2<", lsOptante));
                Assert.Contains("<ValorCofins>30.00</ValorCofins><Aliquota>2.5</Aliquota><CST>", Ambiente.Lote("201.A"));

                ambiente.Parametro("simplesNacAliqISS", "");
                ambiente.Parametro("naoEnviaTagIssAliq", "sim");
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", "<OptanteSimplesNacional>2<", lsOptante, ">201<", ">202<"));
                Assert.Contains("<ValorCofins>30.00</ValorCofins><CST>", Ambiente.Lote("202.A"));

                ambiente.Parametro("naoEnviaTagIssAliq", "");
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", "<OptanteSimplesNacional>2<", lsOptante, ">201<", ">203<"));
                Assert.Contains("<ValorIss>50.00</ValorIss><Aliquota>5.00</Aliquota>", Ambiente.Lote("203.A"));

                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", ">201<", ">204<"));
                Assert.Contains("<ValorCofins>30.00</ValorCofins><CST>", Ambiente.Lote("204.A"));

                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", ">201<", ">205<", "<IssRetido>2<", "<IssRetido>1<"));
                Assert.Contains("<ValorIss>50.00</ValorIss><Aliquota>5.00</Aliquota>", Ambiente.Lote("205.A"));
            }
        }

        /// <summary>
        /// CST 01 keeps tpRetPisCofins. CST 08 drops tpRetPisCofins. ValorPis 0 drops CST but keeps
        /// tpRetPisCofins.
        /// </summary>
        [Fact]
        public void CstETpRetPisCofins_SoSeguemQuandoARegraPermite()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml"));
                Assert.Contains("<CST>01</CST><tpRetPisCofins>2</tpRetPisCofins></Valores>", Ambiente.Lote("201.A"));

                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", ">201<", ">202<", "<CST>01<", "<CST>08<"));
                Assert.Contains("<CST>08</CST></Valores>", Ambiente.Lote("202.A"));

                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", ">201<", ">203<", "<ValorPis>6.50<", "<ValorPis>0<"));
                Assert.Contains("<ValorCofins>30.00</ValorCofins><tpRetPisCofins>2</tpRetPisCofins></Valores>", Ambiente.Lote("203.A"));
            }
        }

        [Fact]
        public void TomadorEstrangeiro_SegueSemIdentificacaoTomador()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                // With Uf EX, Tomador must start at RazaoSocial, so no IdentificacaoTomador is
                // sent.
                ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRps.xml", "<Uf>RS<", "<Uf>EX<"));
                Assert.Contains("<Tomador><RazaoSocial>Cliente Exemplo Ltda</RazaoSocial>", Ambiente.Lote("201.A"));
            }
        }

        [Fact]
        public void ViolacaoDoSchema_LancaComOsErros()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                // Emptying the Discriminacao text must raise the schema exception naming that
                // element. No lotes folder may exist afterwards, so validation runs before any
                // file is written.
                XmlSchemaValidationException erro = Assert.Throws<XmlSchemaValidationException>(() =>
                    ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml", "Suporte tecnico em informatica", "")));
                Assert.Contains("Discriminacao", erro.Message);
                Assert.False(Directory.Exists("lotes"));
            }
        }
    }
}
