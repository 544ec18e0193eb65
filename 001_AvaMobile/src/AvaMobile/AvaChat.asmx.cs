/*
 * Exposes SOAP web methods through which mobile devices fetch pending chat messages and a driver's
 * message groups, mark messages as viewed and send messages. In the two fetch methods, a fresh
 * connection from GetConnection goes into a business-layer AvaChat object inside a using block,
 * and its result is returned as is. MarcaVisualizada instead uses an Avamobile_Mensagem business
 * object and hands it the same connection a second time as an argument. Failures are traced and
 * turned into a reply with sucesso false. EnviarMensagem alone returns its reply as a JSON string
 * rather than a typed object.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Script.Serialization;
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.Types.AvaChat;
using DrateVio.Virtual.OpenAccess;

namespace AvaMobile
{
    [WebService(
        Namespace = "http://dratevio.example/avachat",
        Name = "AvaChat",
        Description = "Web Service para comunição com dispositivos móveis para integração de mensagens. <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]

    public class AvaChat : System.Web.Services.WebService
    {
        /// <summary>
        /// Retorna uma conexão válida para ser usado no sinconismo de agendamento
        /// </summary>
        /// <returns>Conexão com o banco</returns>
        public AvaConnection GetConnection()
        {
            // Same loading and unicode=true rule as the scheduling service: a new connection per
            // call, with the flag appended only when the client encoding is unicode or utf8 and
            // the flag is missing.
            AvaConnection conn = AvaConnectionBase.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");
            if (Generico.GetDBClientEncoding(conn).ToLower().In("unicode", "utf8") && !conn.ConnectionString.ToLower().Contains("unicode=true"))
                conn.ConnectionString += ";unicode=true";

            return conn;
        }

        #region Busca Mensagem
        [WebMethod(Description = "Busca Mensagens não enviadas para o motorista")]
        public DrateVio.Virtual.Types.AvaChat.RetornoBuscaMensagem BuscarMensagem(string pCpf)
        {
            try
            {
                // The lookup keys on the CPF string alone, and the business object is disposed
                // when the using block ends, on success or on exception.
                using (DrateVio.Virtual.BLL.AvaChat mMsg = new DrateVio.Virtual.BLL.AvaChat(this.GetConnection()))
                {
                    return mMsg.BuscarMensagem(pCpf);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // A failed lookup still yields an object with only sucesso set to false, so
                // clients check that flag rather than testing for null.
                return new RetornoBuscaMensagem { sucesso = false };
            }
        }
        #endregion
        
        #region Busca Grupo
        [WebMethod(Description = "Busca Grupos do motorista")]
        public DrateVio.Virtual.Types.AvaChat.RetornoBuscaGrupo BuscarGrupo(string pCpf)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaChat mMsg = new DrateVio.Virtual.BLL.AvaChat(this.GetConnection()))
                {
                    return mMsg.BuscarGrupo(pCpf);
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new RetornoBuscaGrupo { sucesso = false };
            }
        }
        #endregion
        
        #region Verifica Visualizada
        [WebMethod(Description = "Marca Mensagem como visualizada")]
        public DrateVio.Virtual.Types.AvaChat.RetornoPadrao MarcaVisualizada(Visualizada Visualizada)
        {
            try
            {
                // Kept in a local because MarcaVisualizada needs the very connection the business
                // object was built with, passed again as an argument.
                AvaConnection connection = this.GetConnection();
                using (DrateVio.Virtual.BLL.Avamobile_Mensagem msgs = new DrateVio.Virtual.BLL.Avamobile_Mensagem(connection))
                { return msgs.MarcaVisualizada(connection, Visualizada); }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new RetornoPadrao { sucesso = false };
            }
        }
        #endregion

        #region Envio Mensagem Para Motorista
        /// <summary>
        /// The reply is a string holding JSON produced by JavaScriptSerializer, so SOAP clients
        /// receive it as text and must parse it themselves.
        /// </summary>
        [WebMethod(Description = "Enviar mensagem motorista")]
        public string EnviarMensagem(string pMotorista, string pMensagem, string pData, int pGrupomensagem, decimal pLatitude, decimal pLongitude)
        {
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                RetornoPadrao retorno = new RetornoPadrao();

                retorno.sucesso = true;
                retorno.mensagem = "Método de sincronização de mensagens não executável";

                return serializer.Serialize(retorno);
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                RetornoPadrao retorno = new RetornoPadrao();

                retorno.sucesso = false;
                // Unlike the other chat methods, this failure reply hands the exception message to
                // the caller in mensagem, serialized the same way as the success reply.
                retorno.mensagem = Message;

                return serializer.Serialize(retorno);
            }
        }
        #endregion

        
    }
}
