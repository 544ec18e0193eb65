/*
 * Gives ConsultaStatusServicoBase the NF-e specifics: the document type used to look up the
 * service URL, the consStatServ root and NF-e namespace of the request, and the NFeStatusServico4
 * call that sends it.
 */
using System.Xml;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Services.DrateVioVirtual2.NFe
{
    /// <summary>
    /// Status do serviço de NF-e da autoridade fiscal (NFeStatusServico4)
    /// </summary>
    public class ConsultaStatusServico : ConsultaStatusServicoBase
    {
        public ConsultaStatusServico(AvaConnection pConexao) : base(pConexao) { }

        protected override Types.Enums.TipoDocumento TipoDocumento { get { return Types.Enums.TipoDocumento.NotaFiscal; } }
        protected override string RaizPedido { get { return "consStatServ"; } }
        protected override string NamespaceLeiaute { get { return "http://www.portalfiscal.inf.br/nfe"; } }

        protected override XmlNode Enviar(string pUrl, XmlNode pPedido)
        {
            // Each call builds its own proxy on the URL picked by the base and disposes it when
            // the reply node comes back.
            using (WS.NFeStatusServico.NFeStatusServico4 ws = new WS.NFeStatusServico.NFeStatusServico4 { Url = pUrl })
                return ws.nfeStatusServicoNF(pPedido);
        }
    }
}
