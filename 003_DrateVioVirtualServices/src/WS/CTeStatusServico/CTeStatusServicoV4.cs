namespace DrateVio.Virtual.Services.WS.CTeStatusServico {
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;
    
    /// <summary>
    /// Cliente do serviço de status de CT-e (CTeStatusServicoV4) da autoridade fiscal
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Web.Services", "4.7.2556.0")]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [WebServiceBindingAttribute(Name="CTeStatusServicoV4Soap", Namespace="http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")]
    public partial class CTeStatusServicoV4 : SoapHttpClientProtocol {
        
        [SoapDocumentMethodAttribute("http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4/cteStatusServicoCT", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Bare)]
        [return: XmlElementAttribute("cteResultMsg", Namespace="http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")]
        public System.Xml.XmlNode cteStatusServicoCT([XmlElementAttribute(Namespace="http://www.portalfiscal.inf.br/cte/wsdl/CTeStatusServicoV4")] System.Xml.XmlNode cteDadosMsg) {
            object[] results = this.Invoke("cteStatusServicoCT", new object[] {
                        cteDadosMsg});
            return ((System.Xml.XmlNode)(results[0]));
        }
    }
}
