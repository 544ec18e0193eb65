// Stand-in for a tax authority's CT-e status service (CTeStatusServicoV4, operation cteStatusServicoCT); see StatusServicoSefaz.
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")]
    public class CTeStatusServico : WebService
    {
        [WebMethod]
        [SoapDocumentMethod("http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4/cteStatusServicoCT", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("cteResultMsg", Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")]
        public XmlNode cteStatusServicoCT([XmlElement(Namespace = "http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")] XmlNode cteDadosMsg)
        {
            return StatusServicoSefaz.Responder(cteDadosMsg, "consStatServCTe", "http://www.portalfiscal.inf.br/cte");
        }
    }
}
