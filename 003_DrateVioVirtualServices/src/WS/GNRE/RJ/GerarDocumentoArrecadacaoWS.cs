// Cliente SOAP do serviço GerarDocumentoArrecadacaoWS da SEFAZ-RJ (estilo wsdl.exe, URL dinâmica lida de appSettings).
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Services.WS.GNRE.RJ
{
    [WebServiceBinding(Name = "GerarDocumentoArrecadacaoWSSoap", Namespace = "http://www.openuri.org/")]
    public partial class GerarDocumentoArrecadacaoWS : SoapHttpClientProtocol
    {
        /// <summary>
        /// Reads the endpoint from the appSettings key GerarDocumentoArrecadacaoWS and uses the
        /// built-in address only when that key is absent. The ?? operator reacts only to null, so a
        /// key that is present, even one with a blank value, replaces the fallback.
        /// </summary>
        public GerarDocumentoArrecadacaoWS()
        {
            string urlSetting = ConfigurationManager.AppSettings["GerarDocumentoArrecadacaoWS"];
            Url = urlSetting ?? "https://www1.fazenda.rj.gov.br/projetoGCTBradesco/br/gov/rj/sef/gct/webservice/GerarDocumentoArrecadacaoWS.jws";
        }

        /// <summary>
        /// Invoke serializes emitente and the documentos array as the request body and returns the
        /// reply parts in an array, where element 0 is the return value. The reply's IdSessao field
        /// matches the idSessao argument that consultarDados takes.
        /// </summary>
        [SoapDocumentMethod("http://www.openuri.org/enviarDados", RequestNamespace = "http://www.openuri.org/", ResponseNamespace = "http://www.openuri.org/")]
        public ChamadaDadosWebServiceRefLote enviarDados(Emitente emitente, Documento[] documentos)
        {
            return (ChamadaDadosWebServiceRefLote)Invoke("enviarDados", new object[] { emitente, documentos })[0];
        }

        /// <summary>
        /// Under XmlSerializer's Specified convention, cnpjSpecified controls whether cnpj is
        /// written to the request. If the caller passes false, the CNPJ is left out even when it
        /// holds a value.
        /// </summary>
        [SoapDocumentMethod("http://www.openuri.org/consultarDados", RequestNamespace = "http://www.openuri.org/", ResponseNamespace = "http://www.openuri.org/")]
        public ConsultaDadosWebService consultarDados(long cnpj, [XmlIgnore] bool cnpjSpecified, string idSessao)
        {
            return (ConsultaDadosWebService)Invoke("consultarDados", new object[] { cnpj, cnpjSpecified, idSessao })[0];
        }
    }

    /// <summary>
    /// These public fields are serialized as elements named after each field, in declaration order.
    /// Reordering or renaming fields in this class or the classes below changes the XML that is
    /// sent or expected.
    /// </summary>
    public class Emitente
    {
        public long CnpjEmitente;
        public string Email;
    }

    public class Documento
    {
        public string DataPagamento;
        public int TipoDocumento;
        public int TipoPagamento;
        /// <summary>
        /// Having no array attributes, this becomes an ItensPagamentos wrapper with one
        /// ItemPagamento child per entry.
        /// </summary>
        public ItemPagamento[] ItensPagamentos;
    }

    public class ItemPagamento
    {
        public int CepContribuinte;
        public long Cnpj;
        /// <summary>
        /// For the nullable fields of this class, XmlSerializer writes a null value as an element
        /// marked xsi:nil instead of leaving the element out.
        /// </summary>
        public long? CodigoProduto;
        public string DataVencimento;
        public int DiaVencimento;
        public string EnderecoContribuinte;
        public string InformacoesComplementares;
        public string MunicipioContribuinte;
        public int? Natureza;
        public int? NaturezaQualificacao;
        public string NomeRazaoSocial;
        public long NotaFiscalCnpj;
        public string NotaFiscalDataEmissao;
        public int NotaFiscalNumero;
        public int NotaFiscalSerie;
        public string NotaFiscalTipo;
        public string NumControleContribuinte;
        public int TipoApuracao;
        public int TipoId;
        public string TipoPeriodoApuracao;
        public string UfContribuinte;
        public double? ValorICMSPrincipal;
        public double? ValorTotal;
    }

    /// <summary>
    /// CodigoRetorno is nullable, so a reply without a return code still deserializes, leaving it
    /// null.
    /// </summary>
    public class Retorno
    {
        public long? CodigoRetorno;
        public string MensagemRetorno;
    }

    public class ChamadaDadosWebServiceRefLote
    {
        public Retorno Retorno;
        public string IdSessao;
    }

    /// <summary>
    /// If the reply omits DocsRetorno or ListaFalha, XmlSerializer leaves that array null rather
    /// than empty. Callers must check for null before iterating.
    /// </summary>
    public class ConsultaDadosWebService
    {
        public Retorno Retorno;
        public DocumentoRetorno[] DocsRetorno;
        public Falha[] ListaFalha;
    }

    public class DocumentoRetorno
    {
        public string ListaCodigoBarra;
        public string DataPagamento;
        public string MsgInsercao;
        public string NossoNumeroSEFAZ;
        public ItemRetorno[] ItensRetorno;
    }

    public class ItemRetorno
    {
        public string NumControleContribuinte;
        public double? ValorICMSMora;
        public double? ValorICMSMulta;
        public double? ValorICMSPrincipal;
        public double? ValorICMSTotal;
    }

    public class Falha
    {
        public string Mensagem;
    }
}
