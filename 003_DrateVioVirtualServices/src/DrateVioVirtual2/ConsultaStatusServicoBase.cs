using System;
using System.Xml;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.DrateVioVirtual2;

namespace DrateVio.Virtual.Services.DrateVioVirtual2
{
    /// <summary>
    /// Consulta ao serviço de status da autoridade fiscal do estado da unidade (consStatServ, versão 4.00)
    /// </summary>
    public abstract class ConsultaStatusServicoBase : BLL.BaseBLL
    {
        /// <summary>Tipo de serviço "consulta de status" em estado_parametrodocumentoeletronico</summary>
        public const int TipoServicoStatusServico = 3;

        protected ConsultaStatusServicoBase(AvaConnection pConexao) : base(pConexao) { }

        protected abstract Types.Enums.TipoDocumento TipoDocumento { get; }

        /// <summary>Elemento raiz do pedido (consStatServ, consStatServCTe)</summary>
        protected abstract string RaizPedido { get; }

        /// <summary>Namespace do leiaute do documento</summary>
        protected abstract string NamespaceLeiaute { get; }

        /// <summary>Envia o pedido ao serviço no endereço informado e devolve a resposta</summary>
        protected abstract XmlNode Enviar(string pUrl, XmlNode pPedido);

        /// <summary>
        /// Consulta o serviço do estado da unidade (ou o de contingência informado, como "SVC-RS") no ambiente da unidade;
        /// Sucesso quando o serviço está em operação (cStat 107), com o texto da autoridade em DescricaoRetorno
        /// </summary>
        public RetornoDrateVioVirtual2Simples Consultar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pServicoVirtualContingencia)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT u.uf, u.ambientedocumentoeletronico AS ambiente, e.codigoibge FROM unidade u JOIN estado e ON e.pais = 'BRA' AND e.uf = u.uf " +
                "WHERE u.grupo = @p0 AND u.empresa = @p1 AND u.filial = @p2 AND u.unidade = @p3", pGrupo, pEmpresa, pFilial, pUnidade);
            if (!dr.Read())
                throw new Exception(String.Format("Unidade {0}/{1}/{2}/{3} não cadastrada.", pGrupo, pEmpresa, pFilial, pUnidade));

            string autorizador = String.IsNullOrEmpty(pServicoVirtualContingencia) ? Convert.ToString(dr["uf"]) : pServicoVirtualContingencia;
            Types.Estado_ParametroDocumentoEletronico parametro = new DAL.Estado_ParametroDocumentoEletronico(Conexao)
                .Select("BRA", autorizador, (int)TipoDocumento, TipoServicoStatusServico);
            if (parametro == null)
                throw new Exception(String.Format("Serviço de status de {0} não configurado para {1}.", TipoDocumento.DescriptionOf(), autorizador));

            int ambiente = Convert.ToInt32(dr["ambiente"]);
            XmlDocument pedido = new XmlDocument();
            pedido.LoadXml(String.Format("<{0} versao=\"4.00\" xmlns=\"{1}\"><tpAmb>{2}</tpAmb><cUF>{3}</cUF><xServ>STATUS</xServ></{0}>",
                RaizPedido, NamespaceLeiaute, ambiente, dr["codigoibge"]));

            XmlNode resposta = Enviar(ambiente == 1 ? parametro.URLWebServiceDocumentoEletronicoProducao : parametro.URLWebServiceDocumentoEletronicoHomologacao,
                pedido.DocumentElement);
            string cStat = resposta.SelectSingleNode("//*[local-name()='cStat']").InnerText;
            return new RetornoDrateVioVirtual2Simples
            {
                Sucesso = cStat == "107",
                DescricaoRetorno = cStat + " - " + resposta.SelectSingleNode("//*[local-name()='xMotivo']").InnerText
            };
        }
    }
}
