/*
 * Gives ConsultaStatusServicoBase the CT-e specifics: the document type used to look up the
 * service URL, the consStatServCTe root and CT-e namespace of the request, and the
 * CTeStatusServicoV4 call that sends it.
 */
using System.Xml;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Services.DrateVioVirtual2.CTe
{
    /// <summary>
    /// Status do serviço de CT-e da autoridade fiscal (CTeStatusServicoV4)
    /// </summary>
    public class ConsultaStatusServico : ConsultaStatusServicoBase
    {
        public ConsultaStatusServico(AvaConnection pConexao) : base(pConexao) { }

        protected override Types.Enums.TipoDocumento TipoDocumento { get { return Types.Enums.TipoDocumento.Conhecimento; } }
        protected override string RaizPedido { get { return "consStatServCTe"; } }
        protected override string NamespaceLeiaute { get { return "http://www.portalfiscal.inf.br/cte"; } }

        protected override XmlNode Enviar(string pUrl, XmlNode pPedido)
        {
            // A new proxy is built for each call, pointed at the URL the base chose by
            // environment, and disposed once the reply node is returned.
            using (WS.CTeStatusServico.CTeStatusServicoV4 ws = new WS.CTeStatusServico.CTeStatusServicoV4 { Url = pUrl })
                return ws.cteStatusServicoCT(pPedido);
        }
    }
}
