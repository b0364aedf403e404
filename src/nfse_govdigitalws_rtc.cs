// Schema classes of the govdigital RTC web service (namespace http://www.abrasf.org.br/nfse.xsd),
// as nfse_govdigitalws_rtc.xsd declares them.
using System;
using System.Xml.Serialization;

namespace nfse_govdigitalws_rtc
{
    internal static class Abrasf
    {
        /// <summary>
        /// Every XmlType and XmlRoot in this file takes this namespace. Each element the serializer
        /// writes or expects is qualified with it, so changing it changes all of them at once.
        /// </summary>
        public const string NS = "http://www.abrasf.org.br/nfse.xsd";
    }

    /// <summary>
    /// This is one of three classes here marked XmlRoot, so XmlSerializer can write it as a
    /// document element. The element name defaults to the class name.
    /// </summary>
    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS)]
    public class EnviarLoteRpsEnvio
    {
        /// <summary>
        /// Public fields are written as child elements in declaration order, so reordering the
        /// fields of any class here reorders its XML. A null reference field is left out.
        /// </summary>
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS)]
    public class SubstituirNfseEnvio
    {
        public SubstituirNfseEnvioSubstituicaoNfse SubstituicaoNfse;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class SubstituirNfseEnvioSubstituicaoNfse
    {
        /// <summary>
        /// Id is written as an attribute of SubstituicaoNfse, and a null Id writes no attribute.
        /// </summary>
        [XmlAttribute] public string Id;
        public tcPedidoCancelamento Pedido;
        public tcDeclaracaoPrestacaoServico Rps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    [XmlRoot(Namespace = Abrasf.NS)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfPedidoCancelamento
    {
        [XmlAttribute] public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// A value-type member paired with a bool named Specified is written only when that flag is
        /// true, and reading sets the flag when the element is present. With the flag false,
        /// CodigoCancelamento is left out even if it holds 2.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore] public bool CodigoCancelamentoSpecified;
        /// <summary>
        /// cMotivo has no Specified flag, so it is always written. An unset field holds Item1, the
        /// first member, and comes out as &lt;cMotivo&gt;1&lt;/cMotivo&gt;.
        /// </summary>
        [XmlElement("cMotivo")] public tsCodJustCanc CMotivo;
        [XmlElement("xMotivo")] public string XMotivo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// This plain int has no flag, so it is always written, as 0 when never set.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcLoteRps
    {
        [XmlAttribute] public string Id;
        [XmlAttribute] public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Nothing here ties QuantidadeRps to ListaRps. The count written is whatever was assigned,
        /// so 1 with a two-element array still writes 1.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// XmlArrayItem wraps each entry as an Rps element inside ListaRps. A null array omits
        /// ListaRps, and an empty array writes an empty ListaRps element.
        /// </summary>
        [XmlArrayItem("Rps")] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfDeclaracaoPrestacaoServico
    {
        [XmlAttribute] public string Id;
        public tcInfRps Rps;
        /// <summary>
        /// DataType date writes only the calendar date in yyyy-MM-dd form, so any time of day in
        /// the DateTime is dropped. DataEmissao in tcInfRps works the same way.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// OptanteSimplesNacional and IncentivoFiscal have no flag, so both are always written, 0
        /// included.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")] public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// A null RpsSubstituido is left out. When set, it has the same Numero, Serie and Tipo
        /// shape as IdentificacaoRps.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        [XmlIgnore] public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string CodigoNBS;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore] public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
        public int MunicipioPrestacao;
        [XmlIgnore] public bool MunicipioPrestacaoSpecified;
        public string PaisPrestacao;
        /// <summary>
        /// XmlElement gives these two elements the names cIndOp and cClassTribReg, unlike their
        /// field names. Null strings omit them.
        /// </summary>
        [XmlElement("cIndOp")] public string CIndOp;
        [XmlElement("cClassTribReg")] public string CClassTribReg;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is the only member of this class written unconditionally; every other
        /// member needs its Specified flag. XmlSerializer writes decimals with a dot and keeps
        /// their scale, so 10.50m becomes 10.50.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
        /// <summary>
        /// CST is written only when CSTSpecified is true. Its text comes from XmlEnum, so Item05 is
        /// written as 05.
        /// </summary>
        public tsTipoCST CST;
        [XmlIgnore] public bool CSTSpecified;
        [XmlElement("tpRetPisCofins")] public tsTipoRetPISCofins TpRetPisCofins;
        [XmlIgnore] public bool TpRetPisCofinsSpecified;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = Abrasf.NS)]
    public class tcCpfCnpj
    {
        /// <summary>
        /// XmlChoiceIdentifier makes ItemElementName choose the element name: Cnpj writes a Cnpj
        /// element and Cpf writes a Cpf element. Its default is Cnpj, the first enum member, so a
        /// CPF stored without setting ItemElementName is written as Cnpj. Reading sets
        /// ItemElementName from the element found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this enum out of schemas exported from these types; here it only
    /// drives the choice in tcCpfCnpj.
    /// </summary>
    [XmlType(Namespace = Abrasf.NS, IncludeInSchema = false)]
    public enum ItemChoiceType { Cnpj, Cpf }

    /// <summary>
    /// If the text read is outside the listed XmlEnum values, such as 10, XmlSerializer throws
    /// InvalidOperationException.
    /// </summary>
    [XmlType(Namespace = Abrasf.NS)]
    public enum tsTipoCST
    {
        [XmlEnum("00")] Item00,
        [XmlEnum("01")] Item01,
        [XmlEnum("02")] Item02,
        [XmlEnum("03")] Item03,
        [XmlEnum("04")] Item04,
        [XmlEnum("05")] Item05,
        [XmlEnum("06")] Item06,
        [XmlEnum("07")] Item07,
        [XmlEnum("08")] Item08,
        [XmlEnum("09")] Item09,
    }

    [XmlType(Namespace = Abrasf.NS)]
    public enum tsTipoRetPISCofins
    {
        [XmlEnum("1")] Item1,
        [XmlEnum("2")] Item2,
    }

    [XmlType(Namespace = Abrasf.NS)]
    public enum tsCodJustCanc
    {
        /// <summary>
        /// The XML text and the numeric value differ: Item9 is written as 9, but its underlying int
        /// is 2. Casts between int and this enum therefore do not follow the XML codes.
        /// </summary>
        [XmlEnum("1")] Item1,
        [XmlEnum("2")] Item2,
        [XmlEnum("9")] Item9,
    }
}
