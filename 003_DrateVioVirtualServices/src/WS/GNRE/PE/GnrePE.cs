// Clientes SOAP do portal GNRE (GnreLoteRecepcao, GnreResultadoLote, GnreConfigUF) e as classes dos seus esquemas
// (estilo wsdl.exe/xsd.exe, URL dinâmica lida de appSettings).
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO
{
    [WebServiceBinding(Name = "GnreLoteRecepcaoSoap", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")]
    public partial class GnreLoteRecepcao : SoapHttpClientProtocol
    {
        /// <summary>
        /// Its versaoDados is sent as the SOAP header element when processar runs, as the
        /// SoapHeader attribute names this field; set it before the call.
        /// </summary>
        public gnreCabecMsg gnreCabecMsgValue;

        public GnreLoteRecepcao()
        {
            // The appSettings key named after the service overrides the address; when the key is
            // absent the indexer returns null and ?? falls back to the fixed production URL.
            Url = ConfigurationManager.AppSettings["GnreLoteRecepcao"] ?? "https://www.gnre.pe.gov.br/gnreWS/services/GnreLoteRecepcao";
        }

        /// <summary>
        /// Bare style: the node goes out as the gnreDadosMsg body element in the GnreLoteRecepcao
        /// namespace, and the reply is read from gnreRespostaMsg.
        /// </summary>
        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao/processar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")]
        public XmlNode processar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")] XmlNode gnreDadosMsg)
        {
            return (XmlNode)Invoke("processar", new object[] { gnreDadosMsg })[0];
        }
    }

    /// <summary>
    /// Each service namespace declares its own gnreCabecMsg, because the header element must carry
    /// that service's XML namespace; the three classes are separate types and don't interchange.
    /// </summary>
    [XmlType(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao", IsNullable = false)]
    public class gnreCabecMsg : SoapHeader
    {
        public string versaoDados;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TLote_GNRE
    {
        /// <summary>
        /// guias serializes as a guias element wrapping one TDadosGNRE child per array entry; with
        /// IsNullable false, null entries are omitted instead of written as nil.
        /// </summary>
        [XmlArrayItem("TDadosGNRE", IsNullable = false)]
        public TLote_GNRETDadosGNRE[] guias;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TLote_GNRETDadosGNRE
    {
        /// <summary>
        /// Enum fields without a Specified partner are always written, so an unset c01_UfFavorecida
        /// goes out as AC, the first member.
        /// </summary>
        public TUf c01_UfFavorecida;
        public string c02_receita;
        public string c25_detalhamentoReceita;
        public string c26_produto;
        public TIdentificacao c27_tipoIdentificacaoEmitente;
        /// <summary>
        /// XmlSerializer writes c27_tipoIdentificacaoEmitente only when this flag is true; the
        /// fieldSpecified naming is what links the two.
        /// </summary>
        [XmlIgnore] public bool c27_tipoIdentificacaoEmitenteSpecified;
        public TLote_GNRETDadosGNREC03_idContribuinteEmitente c03_idContribuinteEmitente;
        public string c28_tipoDocOrigem;
        public string c04_docOrigem;
        /// <summary>
        /// Amounts and dates are plain strings, written as given; any formatting the schema
        /// requires is up to the caller.
        /// </summary>
        public string c06_valorPrincipal;
        public string c10_valorTotal;
        public string c14_dataVencimento;
        public string c16_razaoSocialEmitente;
        public string c18_enderecoEmitente;
        public string c19_municipioEmitente;
        public TUf c20_ufEnderecoEmitente;
        /// <summary>
        /// Without this flag set, c20_ufEnderecoEmitente is left out even if it was assigned.
        /// </summary>
        [XmlIgnore] public bool c20_ufEnderecoEmitenteSpecified;
        public string c21_cepEmitente;
        public string c33_dataPagamento;
        public TIdentificacao c34_tipoIdentificacaoDestinatario;
        [XmlIgnore] public bool c34_tipoIdentificacaoDestinatarioSpecified;
        public TLote_GNRETDadosGNREC35_idContribuinteDestinatario c35_idContribuinteDestinatario;
        public string c36_inscricaoEstadualDestinatario;
        public string c37_razaoSocialDestinatario;
        public string c38_municipioDestinatario;
        public TLote_GNRETDadosGNREC05_referencia c05_referencia;
        [XmlArrayItem("campoExtra", IsNullable = false)]
        public TLote_GNRETDadosGNRECampoExtra[] c39_camposExtras;
        public string c42_identificadorGuia;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TLote_GNRETDadosGNREC03_idContribuinteEmitente
    {
        /// <summary>
        /// Item holds the number and ItemElementName picks the tag, e.g. Item "123" with
        /// ItemElementName CPF is written as &lt;CPF&gt;123&lt;/CPF&gt;; left at its default, the
        /// tag is CNPJ, the enum's first member.
        /// </summary>
        [XmlElement("CNPJ", typeof(string)), XmlElement("CPF", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this helper enum out of generated schemas; its member names must
    /// match the element names in the choice above.
    /// </summary>
    [XmlType(Namespace = "http://www.gnre.pe.gov.br", IncludeInSchema = false)]
    public enum ItemChoiceType { CNPJ, CPF }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TLote_GNRETDadosGNREC35_idContribuinteDestinatario
    {
        [XmlElement("CNPJ", typeof(string)), XmlElement("CPF", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        /// <summary>
        /// Same choice as the emitter, but tied to its own enum type ItemChoiceType1, so values of
        /// ItemChoiceType don't assign here.
        /// </summary>
        [XmlIgnore] public ItemChoiceType1 ItemElementName;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br", IncludeInSchema = false)]
    public enum ItemChoiceType1 { CNPJ, CPF }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TLote_GNRETDadosGNREC05_referencia
    {
        /// <summary>
        /// periodo and mes are written only when their Specified flags are set; ano, being a
        /// string, is left out when null.
        /// </summary>
        public TLote_GNRETDadosGNREC05_referenciaPeriodo periodo;
        [XmlIgnore] public bool periodoSpecified;
        public TMes mes;
        [XmlIgnore] public bool mesSpecified;
        public string ano;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public enum TLote_GNRETDadosGNREC05_referenciaPeriodo
    {
        /// <summary>
        /// XmlEnum maps each member to the text sent on the wire, so Item3 is written as 3.
        /// </summary>
        [XmlEnum("0")] Item0, [XmlEnum("1")] Item1, [XmlEnum("2")] Item2, [XmlEnum("3")] Item3, [XmlEnum("4")] Item4, [XmlEnum("5")] Item5
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TLote_GNRETDadosGNRECampoExtra
    {
        public int codigo;
        public TTipoCampoExtra tipo;
        public string valor;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public enum TUf { AC, AL, AM, AP, BA, CE, DF, ES, GO, MA, MG, MS, MT, PA, PB, PE, PI, PR, RJ, RN, RO, RR, RS, SC, SE, SP, TO }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public enum TMes
    {
        /// <summary>
        /// Months travel as two digits: Item01 as 01, Item12 as 12.
        /// </summary>
        [XmlEnum("01")] Item01, [XmlEnum("02")] Item02, [XmlEnum("03")] Item03, [XmlEnum("04")] Item04, [XmlEnum("05")] Item05, [XmlEnum("06")] Item06,
        [XmlEnum("07")] Item07, [XmlEnum("08")] Item08, [XmlEnum("09")] Item09, [XmlEnum("10")] Item10, [XmlEnum("11")] Item11, [XmlEnum("12")] Item12
    }

    /// <summary>
    /// Member names T, N and D are written as the element text unchanged.
    /// </summary>
    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public enum TTipoCampoExtra { T, N, D }

    /// <summary>
    /// Item1 is written as 1 and Item2 as 2.
    /// </summary>
    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public enum TIdentificacao { [XmlEnum("1")] Item1, [XmlEnum("2")] Item2 }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public enum TSimNao { S, N }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TRetLote_GNRE
    {
        /// <summary>
        /// Reply to a batch: situacaoRecepcao carries a code and description, recibo a receipt
        /// number.
        /// </summary>
        public TSituacao situacaoRecepcao;
        public TRetLote_GNRERecibo recibo;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public class TSituacao
    {
        public string codigo;
        public string descricao;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TRetLote_GNRERecibo
    {
        public string numero;
    }
}

namespace DrateVio.Virtual.Services.WS.GNRE.PE.CONSULTA
{
    using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;

    [WebServiceBinding(Name = "GnreResultadoLoteSoap", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")]
    public partial class GnreResultadoLote : SoapHttpClientProtocol
    {
        /// <summary>
        /// Typed with the CONSULTA namespace's own gnreCabecMsg, not the ENVIO one imported by the
        /// using directive, because the local class wins name lookup.
        /// </summary>
        public gnreCabecMsg gnreCabecMsgValue;

        public GnreResultadoLote()
        {
            // Same override rule as the batch client, under the GnreResultadoLote appSettings key.
            Url = ConfigurationManager.AppSettings["GnreResultadoLote"] ?? "https://www.gnre.pe.gov.br/gnreWS/services/GnreResultadoLote";
        }

        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreResultadoLote/consultar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")]
        public XmlNode consultar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")] XmlNode gnreDadosMsg)
        {
            // Reply node is taken from gnreRespostaMsg in the GnreResultadoLote namespace.
            return (XmlNode)Invoke("consultar", new object[] { gnreDadosMsg })[0];
        }
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote", IsNullable = false)]
    public class gnreCabecMsg : SoapHeader
    {
        public string versaoDados;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TConsLote_GNRE
    {
        /// <summary>
        /// ambiente has no Specified flag, so it is always written, as 1 when left at its default
        /// Item1.
        /// </summary>
        public TConsLote_GNREAmbiente ambiente;
        public string numeroRecibo;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public enum TConsLote_GNREAmbiente { [XmlEnum("1")] Item1, [XmlEnum("2")] Item2 }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TResultLote_GNRE
    {
        public TSituacao situacaoProcess;
        /// <summary>
        /// resultado stays raw text; any parsing of it happens elsewhere.
        /// </summary>
        public string resultado;
    }
}

namespace DrateVio.Virtual.Services.WS.GNRE.PE.CONFIGUF
{
    using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;

    [WebServiceBinding(Name = "GnreConfigUFSoap", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")]
    public partial class GnreConfigUF : SoapHttpClientProtocol
    {
        public gnreCabecMsg gnreCabecMsgValue;

        public GnreConfigUF()
        {
            // Same override rule, under the GnreConfigUF appSettings key.
            Url = ConfigurationManager.AppSettings["GnreConfigUF"] ?? "https://www.gnre.pe.gov.br/gnreWS/services/GnreConfigUF";
        }

        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreConfigUF/consultar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")]
        public XmlNode consultar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")] XmlNode gnreDadosMsg)
        {
            // Same header and bare-message pattern as the other two clients, in the GnreConfigUF
            // namespace.
            return (XmlNode)Invoke("consultar", new object[] { gnreDadosMsg })[0];
        }
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF", IsNullable = false)]
    public class gnreCabecMsg : SoapHeader
    {
        public string versaoDados;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TConsultaConfigUf
    {
        public TConsultaConfigUfAmbiente ambiente;
        /// <summary>
        /// Always written; an unset uf goes out as AC.
        /// </summary>
        public TUf uf;
        public TConsultaConfigUfReceita receita;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public enum TConsultaConfigUfAmbiente { [XmlEnum("1")] Item1, [XmlEnum("2")] Item2 }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConsultaConfigUfReceita
    {
        /// <summary>
        /// XmlText makes Value the element's text, giving &lt;receita&gt;code&lt;/receita&gt;
        /// rather than a nested element.
        /// </summary>
        [XmlText] public string Value;
    }

    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    [XmlRoot(Namespace = "http://www.gnre.pe.gov.br", IsNullable = false)]
    public class TConfigUf
    {
        public TSituacao situacaoConsulta;
        /// <summary>
        /// Read as a wrapper, so an absent element leaves this field null rather than holding S or
        /// N.
        /// </summary>
        public TConfigUfExige exigeUfFavorecida;
        public TConfigUfExige exigeReceita;
        [XmlArrayItem("receita", IsNullable = false)]
        public TConfigUfReceita[] receitas;
    }

    /// <summary>
    /// Exigência de um campo da guia (S/N)
    /// </summary>
    [XmlType(Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfExige
    {
        /// <summary>
        /// Written as the element text, so a TConfigUfExige with Value N reads as
        /// &lt;exigeReceita&gt;N&lt;/exigeReceita&gt;.
        /// </summary>
        [XmlText] public TSimNao Value;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfReceita
    {
        /// <summary>
        /// codigo is an attribute of the receita element, not a child element.
        /// </summary>
        [XmlAttribute] public string codigo;
        /// <summary>
        /// Unlike the neighbouring exige fields, this one and exigeContribuinteDestinatario are
        /// bare TSimNao elements; when reading, a missing element leaves the default S instead of
        /// null.
        /// </summary>
        public TSimNao exigeContribuinteEmitente;
        public TConfigUfExige exigeDetalhamentoReceita;
        [XmlArrayItem("detalhamentoReceita", IsNullable = false)]
        public TConfigUfReceitaDetalhamentoReceita[] detalhamentosReceita;
        public TConfigUfExige exigeProduto;
        public TConfigUfExige exigeDocumentoOrigem;
        public TSimNao exigeContribuinteDestinatario;
        public TConfigUfExige exigeDataVencimento;
        public TConfigUfExige exigeDataPagamento;
        public TConfigUfExige exigeCamposAdicionais;
        [XmlArrayItem("campoAdicional", IsNullable = false)]
        public TConfigUfReceitaCampoAdicional[] camposAdicionais;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfReceitaDetalhamentoReceita
    {
        public string codigo;
        public string descricao;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfReceitaCampoAdicional
    {
        public TSimNao obrigatorio;
        public TConfigUfReceitaCampoAdicionalCodigo codigo;
        public TConfigUfReceitaCampoAdicionalTipo tipo;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfReceitaCampoAdicionalCodigo
    {
        /// <summary>
        /// The additional field's code is parsed as an int from the element text; non-numeric text
        /// makes deserialization fail.
        /// </summary>
        [XmlText] public int Value;
    }

    [XmlType(AnonymousType = true, Namespace = "http://www.gnre.pe.gov.br")]
    public class TConfigUfReceitaCampoAdicionalTipo
    {
        /// <summary>
        /// Uses the same T, N, D letters as TTipoCampoExtra in a batch's extra fields.
        /// </summary>
        [XmlText] public TTipoCampoExtra Value;
    }
}
