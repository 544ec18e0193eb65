/*
 * Exposes web methods through which mobile devices run vehicle checklists. They look up a
 * vehicle's questionnaire, create an evaluation's questions or answers, send answers in bulk or
 * one item at a time, and finalize an evaluation with an odometer reading. Each method opens a
 * fresh connection and forwards its arguments to a business-layer AvaCheckList object that a using
 * block disposes. It returns that object's result serialized to a JSON string. Two methods first
 * deserialize JSON text sent by the device into typed arrays. Any exception, including one from
 * malformed JSON, is traced and answered with a serialized object whose sucesso is false.
 */
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaMobile;
using System;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Services;

using DrateVio.Virtual.Util;

namespace AvaMobile
{
    /// <summary>
    /// Published under the service name AvaMobile rather than the class name, in the avamobile
    /// namespace, and bound to WS-I Basic Profile 1.1.
    /// </summary>
    [WebService(Namespace = "http://dratevio.example/avamobile", Name = "AvaMobile", Description = "Web Service para comunição com dispositivos móveis <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class AvaCheckList : System.Web.Services.WebService
    {
        /// <summary>
        /// Retorna uma conexão válida para ser usado no sinconismo de agendamento
        /// </summary>
        /// <returns>Conexão com o banco</returns>
        public AvaConnection GetConnection()
        {
            // Loads a new connection from the AvaMobile configuration on every call, so no two web
            // method calls share a connection.
            AvaConnection conn = AvaConnectionBase.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");
            // Appends unicode=true only when the lowercased client encoding is unicode or utf8 and
            // the string lacks the flag, so a string already configured with Unicode=True stays
            // unchanged.
            if (Generico.GetDBClientEncoding(conn).ToLower().In("unicode", "utf8") && !conn.ConnectionString.ToLower().Contains("unicode=true"))
            {
                conn.ConnectionString += ";unicode=true";
            }

            return conn;
        }

        #region adicionarAvaliacaoQuestao
        // Adiciona uma nova avaliação - questão
        [WebMethod(Description = "Adicionar novo checklist - Respostas")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string adicionarAvaliacaoQuestao(
            int grupo,              // Grupo
            int empresa,            // Empresa
            string veiculo,         // Veiculo
            string cliente ,        // Cliente do veiculo
            int vinculo ,           // Vinculo
            int usuario,            // Usuário propriedade do motorista
            double latitude,        // Latitude de onde está o motorista
            double longitude)       // Longitude de onde esta o motorista
        {
            try
            {
                // The using block disposes the business object on both the return and the
                // exception path, before the catch runs.
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(this.GetConnection()))
                {
                    // The reply is JSON text built here with JavaScriptSerializer, so the method
                    // returns a string rather than a typed object, while ScriptMethod marks the
                    // response format as JSON for script callers.
                    return new JavaScriptSerializer().Serialize(checkList.adicionarAvaliacaoQuestao(grupo, empresa, veiculo, cliente, vinculo, usuario, latitude, longitude));
                }
            }
            catch(Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // The failure reply is a fresh RetornoAdicionarAvaliacaoQuestao whose only set
                // member is sucesso false. It is serialized like a success reply, so the client
                // parses one format either way.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoAdicionarAvaliacaoQuestao { sucesso = false });
            }
        }
        #endregion

        #region adicionarAvaliacaoResposta
        // Adiciona uma nova avaliação - resposta
        [WebMethod(Description = "Adicionar novo checklist - Questão")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string adicionarAvaliacaoResposta(
            int grupo,              // Grupo
            int empresa,            // Empresa
            string veiculo,         // Veiculo
            string cliente,         // Cliente do veiculo
            int vinculo,            // Vinculo
            int usuario,            // Usuário propriedade do motorista
            double latitude,        // Latitude de onde está o motorista
            double longitude)       // Longitude de onde esta o motorista
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(this.GetConnection()))
                {
                    // Takes the same eight arguments as adicionarAvaliacaoQuestao and forwards
                    // them in the same order to the answer-side business method.
                    return new JavaScriptSerializer().Serialize(checkList.adicionarAvaliacaoResposta(grupo, empresa, veiculo, cliente, vinculo, usuario, latitude, longitude));
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoAdicionarAvaliacaoResposta { sucesso = false });
            }
        }
        #endregion

        #region Busca Questionario Veiculo
        /// <summary>
        /// Verifica o questionario para um veiculo
        /// </summary>
        /// <param name="grupo">Grupo</param>
        /// <param name="empresa">Empresa</param>
        /// <param name="veiculo">Veiculo</param>
        /// <returns>Retona o motivo</returns>
        [WebMethod(Description = "Verificar questionario para um veiculo")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string buscaQuestionarioVeiculo(int grupo, int empresa, string veiculo)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(this.GetConnection()))
                {
                    // The questionnaire lookup is keyed by group, company and the vehicle string,
                    // and its result is serialized to JSON like the other replies.
                    return new JavaScriptSerializer().Serialize(checkList.buscaQuestionarioVeiculo(grupo, empresa, veiculo));
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoBuscaQuestionarioVeiculo { sucesso = false });
            }
        }
        #endregion Busca Questionario Veiculo

        #region Resposta Avaliação
        [WebMethod(Description = "Processa as respostas de uma avaliação")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string enviaRespostaAvaliacao(string respostas)
        {
            try
            {
                // The connection is loaded before the payload is parsed, so a malformed respostas
                // string still opens a connection before failing into the catch.
                AvaConnection connect = this.GetConnection();
                JavaScriptSerializer j = new JavaScriptSerializer();
                // respostas must be a JSON array of ItemAvaliacaoResponder objects, with
                // properties matched by name. For example, "[]" yields an empty array that is
                // still forwarded, while text that is not valid JSON throws and ends in the
                // sucesso false reply.
                DrateVio.Virtual.Types.AvaMobile.AvaCheckList.ItemAvaliacaoResponder[] lista = j.Deserialize<DrateVio.Virtual.Types.AvaMobile.AvaCheckList.ItemAvaliacaoResponder[]>(respostas);
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(connect))
                {
                    return new JavaScriptSerializer().Serialize(checkList.enviaRespostaAvaliacao(lista));
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoEnviaRespostaAvaliacao { sucesso = false });
            }
        }
        #endregion

        #region Finalizar Avaliação
        [WebMethod(Description = "Processa as respostas de uma avaliação")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string finalizaAvaliacao(int grupo, int empresa, int avaliacao, int usuario, int odometro)
        {
            try
            {
                AvaConnection connect = this.GetConnection();
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(connect))
                {
                    // Forwards the evaluation number, user and odometer reading to the business
                    // method finalizarAvaliacao, whose reply object is serialized here.
                    return new JavaScriptSerializer().Serialize(checkList.finalizarAvaliacao(grupo, empresa, avaliacao, usuario, odometro));
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // Failure reuses the RetornoEnviaRespostaAvaliacao type, so clients of
                // finalizaAvaliacao parse the same failure shape as those of
                // enviaRespostaAvaliacao.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoEnviaRespostaAvaliacao { sucesso = false });
            }
        }
        #endregion

        #region Processar Resposta
        [WebMethod(Description = "Processa as respostas de uma avaliação - um item por vez")]
        [System.Web.Script.Services.ScriptMethod(ResponseFormat = System.Web.Script.Services.ResponseFormat.Json)]
        public string enviaRespostaAvaliacaoItem(int grupo, int empresa, int codigo, int sequencia, 
            int usuario, int resposta, string observacao, string listaItens)
        {
            try
            {
                AvaConnection connect = this.GetConnection();
                JavaScriptSerializer j = new JavaScriptSerializer();
                // listaItens must be a JSON array of Imagem objects: "[]" is forwarded as zero
                // items, and invalid JSON throws into the catch below.
                DrateVio.Virtual.Types.AvaMobile.AvaMobile.Imagem[] lista = j.Deserialize<DrateVio.Virtual.Types.AvaMobile.AvaMobile.Imagem[]>(listaItens);
                using (DrateVio.Virtual.BLL.AvaCheckList checkList = new DrateVio.Virtual.BLL.AvaCheckList(connect))
                {
                    // A single answer, identified by codigo and sequencia, travels together with
                    // its observation and images in one business call.
                    return new JavaScriptSerializer().Serialize(checkList.enviaRespostaAvaliacaoItem(grupo, empresa, codigo, sequencia, usuario, resposta, observacao, lista));
                }
            }
            catch (Exception ex)
            {
                string Message = ex.Message == null ? "" : ex.Message.ToString();
                string InnerException = ex.InnerException == null ? "" : ex.InnerException.ToString();
                string StackTrace = ex.StackTrace == null ? "" : ex.StackTrace.ToString();
                string erro = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", Message, InnerException, StackTrace);
                System.Diagnostics.Trace.TraceError(erro);

                // Same failure shape as the bulk answer method.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoEnviaRespostaAvaliacao { sucesso = false });
            }
        }
        #endregion

    }
}
