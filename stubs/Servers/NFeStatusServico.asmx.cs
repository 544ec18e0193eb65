// Stand-in for a tax authority's NF-e status service (NFeStatusServico4, operation nfeStatusServicoNF); see StatusServicoSefaz.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace DrateVio.Stubs.Servers
{
    /// <summary>
    /// Unlike a real SEFAZ endpoint, this stub asks for no client certificate.
    /// </summary>
    [WebService(Namespace = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4")]
    public class NFeStatusServico : WebService
    {
        [WebMethod]
        [SoapDocumentMethod("http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4/nfeStatusServicoNF", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("nfeResultMsg", Namespace = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4")]
        public XmlNode nfeStatusServicoNF([XmlElement(Namespace = "http://www.portalfiscal.inf.br/nfe/wsdl/NFeStatusServico4")] XmlNode nfeDadosMsg)
        {
            return StatusServicoSefaz.Responder(nfeDadosMsg, "consStatServ", "http://www.portalfiscal.inf.br/nfe");
        }
    }
}
