/*
 * Calls the host entry point directly with single-argument jobs, without creating an Ambiente.
 */
using Xunit;

namespace tests
{
    public class PluginTests
    {
        [Fact]
        public void Versao_RetornaUm()
        {
            Assert.Equal("1", host.Program.Executa(new[] { "Versao" }));
        }

        [Fact]
        public void RetornaURLs_DevolveProducaoEHomologacao()
        {
            // The reply is split on '\n' and trimmed, so CRLF also passes. The first line is the
            // production URL and the second is homologation.
            string[] urls = host.Program.Executa(new[] { "RetornaURLs" }).Split('\n');
            Assert.Equal("https://govdigital.com.br/ws/SIGLAMUNICIPIO", urls[0].Trim());
            Assert.Equal("https://homolog.govdigital.com.br/ws/SIGLAMUNICIPIO", urls[1].Trim());
        }
    }
}
