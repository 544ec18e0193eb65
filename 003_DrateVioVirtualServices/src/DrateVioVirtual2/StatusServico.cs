/*
 * Answers a service-status query for one document type at a given Grupo, Empresa, Filial and
 * Unidade, passing an optional contingency service name through. Consultar picks the freight bill
 * (CTe) or invoice (NFe) status query by the type number and returns its result, while other types
 * get a failed result with a description. For freight bills only, a successful query is logged
 * when the LogarUtilizacaoServicosSefaz setting is true. Errors are returned in the result rather
 * than thrown.
 */
using DrateVio.Virtual.Types.DrateVioVirtual2;
using DrateVio.Virtual.OpenAccess;
using System;
using System.Configuration;
using System.Diagnostics;
using System.Text;

namespace DrateVio.Virtual.Services.DrateVioVirtual2
{
	public class StatusServico : DrateVio.Virtual.BLL.BaseBLL
    {
        #region Construtor
        private String chaveAcessoWS;

        public StatusServico(AvaConnection pConexao, String pChaveAcessoWS)
            : base(pConexao)
        {
            this.chaveAcessoWS = pChaveAcessoWS;
        }
        #endregion

        /// <summary>
        /// pServicoVirtualContingencia defaults to an empty string and is passed unchanged to
        /// either query.
        /// </summary>
        public RetornoDrateVioVirtual2Simples Consultar(Int32 pTipoDocumento, Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, String pServicoVirtualContingencia = "")
        {
            RetornoDrateVioVirtual2Simples ret = new RetornoDrateVioVirtual2Simples();

            try
            {
                Types.Enums.TipoDocumento tipDoc = EnumHelper.EnumValueOf<Types.Enums.TipoDocumento>(pTipoDocumento);

                switch (tipDoc)
                {
                    case Types.Enums.TipoDocumento.Conhecimento:
                        using (DrateVio.Virtual.Services.DrateVioVirtual2.CTe.ConsultaStatusServico Cte_ConsultaStatusServico_Ser = new CTe.ConsultaStatusServico(this.Conexao))
                        {
                            ret = Cte_ConsultaStatusServico_Ser.Consultar(pGrupo, pEmpresa, pFilial, pUnidade, pServicoVirtualContingencia);

                            // Convert.ToBoolean returns false for a missing setting, but throws on
                            // text that is not a boolean. That exception, like a failed log write, is
                            // ignored: the query's result stands.
                            try
                            {
                                Boolean logarUtilizacaoServicosSefaz = Convert.ToBoolean(ConfigurationManager.AppSettings["LogarUtilizacaoServicosSefaz"]);

                                if (ret.Sucesso)
                                {
                                    if (logarUtilizacaoServicosSefaz)
                                    {
                                        // Frame 1 is the method that called Consultar, so the log
                                        // names the caller rather than this method.
                                        String metodo = new StackFrame(1).GetMethod().ToString();

                                        StringBuilder solicitacao = new StringBuilder();
                                        solicitacao.AppendFormat(String.Format("Tipo Documento: {0} ", pTipoDocumento));
                                        solicitacao.AppendFormat(String.Format("Grupo: {0} ", pGrupo));
                                        solicitacao.AppendFormat(String.Format("Empresa: {0} ", pEmpresa));
                                        solicitacao.AppendFormat(String.Format("Filial: {0} ", pFilial));
                                        solicitacao.AppendFormat(String.Format("Unidade: {0} ", pUnidade));

                                        String descricao = "Consultar Status Servico";
                                        DrateVio.Virtual.BLL.LogSistema.GeraLogConsultas(this.Conexao, 1, metodo, solicitacao.ToString(), descricao);
                                    }
                                }
                            }
                            catch { }
                        }
                        break;

                    case Types.Enums.TipoDocumento.NotaFiscal:
                        using (DrateVio.Virtual.Services.DrateVioVirtual2.NFe.ConsultaStatusServico NFe_ConsultaStatusServico_Ser = new NFe.ConsultaStatusServico(this.Conexao))
                        {
                            // The invoice branch returns the query result as it is, with no usage
                            // logging.
                            ret = NFe_ConsultaStatusServico_Ser.Consultar(pGrupo, pEmpresa, pFilial, pUnidade, pServicoVirtualContingencia);
                        }
                        break;

                    // tipDoc.DescriptionOf() names the rejected type in the message.
                    default:
                        ret.Sucesso = false;
                        ret.DescricaoRetorno = String.Format("Tipo de documento {0} não homologado para Consulta de Status de Serviço.", tipDoc.DescriptionOf());
                        break;
                }

            }
            catch (Exception ex)
            {
                // Any exception in the try, including one from the enum conversion or a query
                // service, becomes a failed result. If a query threw, ret is still the fresh
                // object created above, and SetMensagem adds the exception to it.
                ret.Sucesso = false;
                ret.SetMensagem("Ao tentar consulta o status de serviço.", ex);
            }

            return ret;
        }
    }
}
