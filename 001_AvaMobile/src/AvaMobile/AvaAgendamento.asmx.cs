/*
 * Exposes SOAP web methods through which mobile devices insert and synchronize time-off (folga)
 * and workshop (oficina) scheduling requests. Each method gets a fresh connection from
 * GetConnection and hands it to a new business-layer AvaAgendamento object inside a using block.
 * It then returns that object's result unchanged. No state is kept between calls. Any exception is
 * written to the trace log and turned into a fixed reply: null for the insert and central-sync
 * methods, or a status object with encontrado false and status 5 for the two status-sync methods.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.Types.AvaMobile;
using DrateVio.Virtual.OpenAccess;

namespace AvaMobile
{
    /// <summary>
    /// Published as the AvaAgendamento service under its own XML namespace and bound to WS-I Basic
    /// Profile 1.1. The Description text is what the service help page shows, and
    /// ToolboxItem(false) keeps the class out of the designer toolbox.
    /// </summary>
    [WebService(
        Namespace = "http://dratevio.example/avaagendamento",
        Name = "AvaAgendamento",
        Description = "Web Service para comunição com dispositivos móveis para integração das solicitacoes de folga e agendamento de oficina. <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]

    public class AvaAgendamento : System.Web.Services.WebService
    {
        /// <summary>
        /// Retorna uma conexão válida para ser usado no sinconismo de agendamento
        /// </summary>
        /// <returns>Conexão com o banco</returns>
        public AvaConnection GetConnection()
        {
            // Builds a new connection on every call from the AvaMobile configuration, passing
            // AvaMobile\Log as the log location; nothing is cached, so each web method call works
            // on its own connection.
            AvaConnection conn = AvaConnectionBase.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");
            // When the database client encoding is unicode or utf8 in any letter case, the
            // connection string must carry unicode=true. The Contains check keeps it from being
            // added twice: an encoding of UTF8 with a string lacking the flag gains
            // ";unicode=true" once, while a string already holding Unicode=True is left as is.
            if (Generico.GetDBClientEncoding(conn).ToLower().In("unicode", "utf8") && !conn.ConnectionString.ToLower().Contains("unicode=true"))
                conn.ConnectionString += ";unicode=true";

            return conn;
        }

        #region Insere Agendamento de Folga
        // Insere uma solicitação de folga
        [WebMethod(Description = "Inserir agendamento de folga")]
        public RetornoInserirFolga insereFolga(int pGrupo, int pEmpresa, string pCpf, string pDataInicio, string pDataFim, string pObservacao)
        {
            try
            {
                // The using block disposes the business object on the normal return and also on
                // the exception path, and disposal happens before the catch below runs.
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    // Dates are forwarded as the raw strings the device sent; this layer does no
                    // parsing of them.
                    return pAgendamento.insereFolga(pGrupo, pEmpresa, pCpf, pDataInicio, pDataFim, pObservacao);
                }
            }
            catch (Exception ex)
            {
                // Builds one trace entry from the message, the full inner exception text and the
                // stack trace, separated by CRLF, with empty text in place of any null part.
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // The device gets a null result instead of a SOAP fault, so clients must treat
                // null as failure; the details exist only in the trace log.
                return null;
            }
        }
        #endregion Insere Agendamento de Folga

        #region Atualiza Status do Agendamento de Folga
        // Atualização de agendamento
        [WebMethod(Description = "Sincronizar status do agendamento de folga")]
        public RetornoSincronizarStatus atualizaStatusFolga(int pGrupo, int pEmpresa, string pCpf, int pSequencia)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    return pAgendamento.atualizaStatusFolga(pGrupo, pEmpresa, pCpf, pSequencia);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // Failure reply for status sync is encontrado false with status code 5, which
                // clients see instead of a fault; atualizaStatusOficina uses the same pair.
                return new RetornoSincronizarStatus { encontrado = false, status = 5 };
            }
        }
        #endregion Atualiza Status do Agendamento de Folga

        #region Insere Agendamento de Oficina
        // Insere agendamento de oficina
        [WebMethod(Description = "Inserir agendamento de oficina")]
        public RetornoInserirOficina insereOficina(DrateVio.Virtual.Types.AvaMobile.AvaAgendamento.InserirOficina oficina)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    // The whole request object arrives already deserialized by ASMX from the SOAP
                    // body and is forwarded as is.
                    return pAgendamento.insereOficina(oficina);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // Null again signals failure to the caller, as in insereFolga.
                return null;
            }
        }
        #endregion Insere Agendamento de Oficina

        #region Atualiza Status do Agendamento de Oficina
        // Atualização de agendamento
        [WebMethod(Description = "Sincronizar status do agendamento de oficina")]
        public RetornoSincronizarStatus atualizaStatusOficina(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciador, int pNumero)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    // The six integer keys go to the business method in the same order they were
                    // received.
                    return pAgendamento.atualizaStatusOficina(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciador, pNumero);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new RetornoSincronizarStatus { encontrado = false, status = 5 };
            }
        }
        #endregion Atualiza Status do Agendamento de Oficina

        #region Sincroniza status de agendamento de oficina criado pela Central
        /// <summary>
        /// Sincroniza agendamentos de oficina criados pela central
        /// </summary>
        /// <param name="pGrupo">Grupo</param>
        /// <param name="pEmpresa">Empresa</param>
        /// <param name="pVeiculo">Veiculo</param>
        /// <returns>Agendamento</returns>
        [WebMethod(Description = "Sincronizar agendamentos de oficina incluidos pela central")]
        public DrateVio.Virtual.Types.AvaMobile.AvaAgendamento.RetornoOficinaCentral agendamentoOficinaCentral(int pGrupo, int pEmpresa, string pVeiculo)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    return pAgendamento.agendamentoOficinaCentral(pGrupo, pEmpresa, pVeiculo);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return null;
            }
        }
        #endregion Sincroniza status de agendamento de oficina criado pela Central

        #region Sincroniza status de agendamento de folga criado pela Central
        /// <summary>
        /// Sincroniza agendamentos de folga criados pela central
        /// </summary>
        /// <param name="pGrupo">Grupo</param>
        /// <param name="pEmpresa">Empresa</param>
        /// <param name="pCpf">Cpf</param>
        /// <returns>Agendamento</returns>
        [WebMethod(Description = "Sincronizar agendamentos de folga incluidos pela central")]
        public DrateVio.Virtual.Types.AvaMobile.AvaAgendamento.RetornoFolgaCentral agendamentoFolgaCentral(int pGrupo, int pEmpresa, string pCpf)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaAgendamento pAgendamento = new DrateVio.Virtual.BLL.AvaAgendamento(this.GetConnection()))
                {
                    return pAgendamento.agendamentoFolgaCentral(pGrupo, pEmpresa, pCpf);
                }
            }
            catch (Exception ex)
            {
                // Unlike the other methods, this trace entry is ex.ToString(), which already holds
                // the exception type, message, inner exceptions and stack trace in one text.
                System.Diagnostics.Trace.TraceError(ex.ToString());
                // Null reply on failure, matching agendamentoOficinaCentral.
                return null;
            }
        }
        #endregion Sincroniza status de agendamento de folga criado pela Central
    }
}
