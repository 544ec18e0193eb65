/*
 * Two SOAP clients for the EFD-Reinf services: one sends an XML batch of events and returns the
 * XML reply, the other asks for consolidated information by taxpayer registration and closing
 * protocol. Both start at fixed pre-production endpoints, hand their arguments to
 * SoapHttpClientProtocol.Invoke and cast its first element to the result node.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace DrateVio.Virtual.Services.EFDReinf
{
    /// <summary>
    /// Cliente do serviço de recepção de lotes de eventos da EFD-Reinf (v1, SOAP)
    /// </summary>
    [WebServiceBinding(Name = "RecepcaoLoteReinf", Namespace = "http://sped.fazenda.gov.br/")]
    public class RecepcaoLoteReinf : SoapHttpClientProtocol
    {
        public RecepcaoLoteReinf()
        {
            // Pre-production host; callers must assign Url themselves to reach another
            // environment, since nothing here reads it from configuration.
            Url = "https://preprodefdreinf.receita.fazenda.gov.br/WsREINF/RecepcaoLoteReinf.svc";
        }

        [SoapDocumentMethod("http://sped.fazenda.gov.br/RecepcaoLoteReinf/ReceberLoteEventos", RequestNamespace = "http://sped.fazenda.gov.br/",
            ResponseNamespace = "http://sped.fazenda.gov.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode ReceberLoteEventos(XmlNode loteEventos)
        {
            // Wrapped style: the node travels inside a ReceberLoteEventos element in the sped
            // namespace, and element 0 of the returned array is the reply content.
            return (XmlNode)Invoke("ReceberLoteEventos", new object[] { loteEventos })[0];
        }
    }

    /// <summary>
    /// Cliente do serviço de consultas da EFD-Reinf (v1, SOAP)
    /// </summary>
    [WebServiceBinding(Name = "ConsultasReinf", Namespace = "http://sped.fazenda.gov.br/")]
    public class ConsultasReinf : SoapHttpClientProtocol
    {
        public ConsultasReinf()
        {
            Url = "https://preprodefdreinf.receita.fazenda.gov.br/WsReinfConsultas/ConsultasReinf.svc";
        }

        [SoapDocumentMethod("http://sped.fazenda.gov.br/ConsultasReinf/ConsultaInformacoesConsolidadas", RequestNamespace = "http://sped.fazenda.gov.br/",
            ResponseNamespace = "http://sped.fazenda.gov.br/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode ConsultaInformacoesConsolidadas(byte tipoInscricaoContribuinte, string numeroInscricaoContribuinte, string numeroProtocoloFechamento)
        {
            // The arguments are written in this order as children of the wrapped request; the byte
            // parameter goes out as an XML unsignedByte, so only 0 to 255 fit.
            return (XmlNode)Invoke("ConsultaInformacoesConsolidadas", new object[] { tipoInscricaoContribuinte, numeroInscricaoContribuinte, numeroProtocoloFechamento })[0];
        }
    }
}
