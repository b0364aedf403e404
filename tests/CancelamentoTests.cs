/*
 * Tests for cancelling and substituting notes. Each test starts a fresh Ambiente and first issues
 * notes with EnviarLoteRpsSincrono, because CancelarNfse and substitution need an existing note.
 * It then checks the response XML, the service reply saved under xmlprefeitura, the lotes files
 * and nfse.log. Requests are built from the sample files by string replacement.
 */
using System.IO;
using Xunit;

namespace tests
{
    public class CancelamentoTests
    {
        /// <summary>
        /// Each search string includes the following '&lt;', so only the exact value 1 is replaced.
        /// For example, Cancelamento("9", "1") changes &lt;Numero&gt;1&lt; to &lt;Numero&gt;9&lt;
        /// and leaves the cancellation code at 1.
        /// </summary>
        private static string Cancelamento(string psNumero, string psCodigo)
        {
            return Ambiente.Exemplo("CancelarNfse.xml", "<Numero>1<", "<Numero>" + psNumero + "<", "<CodigoCancelamento>1<", "<CodigoCancelamento>" + psCodigo + "<");
        }

        [Fact]
        public void CancelarNfse_ConfirmaUmaVezERecusaRepetidaOuDesconhecida()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"));

                // A signed cancellation of note 1 must be confirmed. The assertion stops at
                // <DataHora>, so the timestamp that follows is not compared.
                string lsResposta = ambiente.Executa("CancelarNfse", Ambiente.Exemplo("CancelarNfse.xml"), true);
                Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>1</Numero>" +
                    "<CpfCnpj><Cnpj>11222333000181</Cnpj></CpfCnpj><InscricaoMunicipal>12345</InscricaoMunicipal><CodigoMunicipio>4314407</CodigoMunicipio></IdentificacaoNfse>" +
                    "<CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>", lsResposta);
                // The service reply is also kept on disk, under a name built from the CNPJ and the
                // note number.
                Assert.Contains("<Confirmacao>", File.ReadAllText(Path.Combine("xmlprefeitura", Ambiente.CNPJ + ".1.cancelamento.xml")));

                // Unsigned repeats: note 1, which is already cancelled, must give E79, and note 9,
                // which was never issued, must give E78. Neither response may carry Confirmacao.
                foreach (string lsNumero in new[] { "1", "9" })
                {
                    lsResposta = ambiente.Executa("CancelarNfse", Cancelamento(lsNumero, "1"));
                    Assert.Null(Ambiente.Valor(lsResposta, "Confirmacao"));
                    Assert.Equal(lsNumero == "1" ? "E79" : "E78", Ambiente.Valor(lsResposta, "Codigo"));
                }
            }
        }

        /// <summary>
        /// The cancellation code becomes cMotivo, and its digits are also used in xMotivo. "1"
        /// stays 1, while "Item9" becomes 9.
        /// </summary>
        [Theory]
        [InlineData("1", "1")]
        [InlineData("Item9", "9")]
        public void CodigoCancelamento_ViraCMotivo(string psCodigo, string psMotivo)
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"));
                ambiente.Executa("CancelarNfse", Cancelamento("2", psCodigo));
                string lsPrefeitura = File.ReadAllText(Path.Combine("xmlprefeitura", Ambiente.CNPJ + ".2.cancelamento.xml"));
                Assert.Contains("<cMotivo>" + psMotivo + "</cMotivo><xMotivo>Nota não efetivada - Motivo: " + psMotivo + "</xMotivo>", lsPrefeitura);
            }
        }

        [Fact]
        public void Substituicao_EmiteANovaECancelaAAntiga()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"));

                // Every 4314407 becomes 4305108, and the substituted RPS 101 is written as 0101.
                // NfseSubstituida equal to 1 below shows that the leading zero still identifies
                // RPS 101.
                string lsSubstituicao = Ambiente.Exemplo("EnviarLoteRpsSubstituicao.xml", "4314407", "4305108", "<RpsSubstituido><Numero>101<", "<RpsSubstituido><Numero>0101<");
                string lsResposta = ambiente.Executa("EnviarLoteRps", lsSubstituicao, true);
                // The substitution is sent as lote 3 and its protocol is "301.A". The new
                // municipality code must reach both the IdentificacaoNfse in nfse.log and
                // MunicipioIncidencia in the lote file.
                Assert.Equal("3", Ambiente.Valor(lsResposta, "NumeroLote"));
                Assert.Equal("301.A", Ambiente.Valor(lsResposta, "Protocolo"));
                Assert.Contains("<CodigoMunicipio>4305108</CodigoMunicipio></IdentificacaoNfse>", File.ReadAllText("nfse.log"));
                Assert.Contains("<MunicipioIncidencia>4305108</MunicipioIncidencia>", Ambiente.Lote("301.A"));

                // Querying the new RPS 301 must return note 3, which records note 1 as the note it
                // replaced.
                lsResposta = ambiente.Executa("ConsultarNfseRps", Ambiente.Exemplo("ConsultarNfseRps.xml", ">101<", ">301<"));
                Assert.Contains("<InfNfse><Numero>3</Numero>", lsResposta);
                Assert.Equal("1", Ambiente.Valor(lsResposta, "NfseSubstituida"));

                // E79 is the same code that a repeated cancellation gets, which shows that the
                // substitution also cancelled note 1.
                Assert.Equal("E79", Ambiente.Valor(ambiente.Executa("CancelarNfse", Cancelamento("1", "1")), "Codigo"));
            }
        }

        /// <summary>
        /// With an invalid opsubstituirnf value, the job must answer E98 naming the parameter and
        /// log the error. No lote 301.A may be written, and note 1 must still be cancellable, which
        /// proves that nothing reached the service.
        /// </summary>
        [Fact]
        public void Substituicao_ComParametroInvalidoNaoEnviaNada()
        {
            using (Ambiente ambiente = new Ambiente())
            {
                ambiente.Executa("EnviarLoteRpsSincrono", Ambiente.Exemplo("EnviarLoteRpsSincrono.xml"));
                ambiente.Parametro("opsubstituirnf", "talvez");

                string lsResposta = ambiente.Executa("EnviarLoteRps", Ambiente.Exemplo("EnviarLoteRpsSubstituicao.xml"));
                Assert.Equal("E98", Ambiente.Valor(lsResposta, "Codigo"));
                Assert.Contains("opsubstituirnf", Ambiente.Valor(lsResposta, "Mensagem"));
                Assert.False(File.Exists(Path.Combine("lotes", Ambiente.CNPJ + ".301.A")));
                Assert.Contains("PARAMETRO NO CONFIGURADOR INVÁLIDO", File.ReadAllText("nfse.log"));
                Assert.Contains("<Confirmacao>", ambiente.Executa("CancelarNfse", Ambiente.Exemplo("CancelarNfse.xml")));
            }
        }
    }
}
