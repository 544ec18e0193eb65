/*
 * Exposes driver workday operations to mobile clients as ASMX web methods over the business-layer
 * Jornada object. Every method builds a fresh connection through GetConnection inside its try
 * block and calls one Jornada method inside a using block. It then serializes the result to JSON
 * and returns it as a string. On an exception each method logs the message, inner exception and
 * stack trace, and returns a serialized failure object with sucesso false.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.AvaMobile;
using System.Web;
using System.Web.Services;
using System.Xml.Schema;
using System.Xml.Serialization;
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.BLL.AvaMobile;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using DrateVio.Virtual.OpenAccess;

namespace AvaMobile
{
    /// <summary>
    /// Web Service para comunição com dispositivos móveis para integração da joranada do motorista.
    /// <BR>Versão: 16.10.0
    /// </summary>
    [WebService(Namespace = "http://www.dratevio.com.br/avajornada", Name = "AvaJornada", Description = "Web Service para comunição com dispositivos móveis para integração da joranada do motorista. <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AvaJornada : System.Web.Services.WebService
    {

        /// <summary>
        /// Builds a new connection per call, as the other services in this namespace do.
        /// ";unicode=true" is appended only when the client encoding check matches "unicode" or
        /// "utf8" and the lowercased string lacks the flag. Any exception thrown here, for example
        /// from calling ToLower on a null encoding value, surfaces inside the caller's try block
        /// and becomes that method's failure reply.
        /// </summary>
        public AvaConnection GetConnection()
        {
            AvaConnection oAvaConnection = AvaConnection.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");

            //Verificar se existe algum parametro para Unicode igual a true, caso não tenha, colocar
            if (Generico.GetDBClientEncoding(oAvaConnection).ToLower().In("unicode", "utf8") &&                
                !oAvaConnection.ConnectionString.ToLower().Contains("unicode=true"))
            {
                oAvaConnection.ConnectionString = oAvaConnection.ConnectionString + ";unicode=true";
            }

            return oAvaConnection;
        }

        #region Métodos Web

        /// <summary>
        /// Parameters go to the business layer unchanged: dataOcorrencia stays a string, and
        /// latitude and longitude arrive as decimals.
        /// </summary>
        [WebMethod(Description = "Sincronizar ocorrencia")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string sincronizaOcorrencia(int grupo, int empresa, int filial, int unidade, string veiculo, string motorista, string dataOcorrencia, int ocorrencia, decimal latitude, decimal longitude)
        {
            try
            {
                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    // Serialization runs inside the using block, so the result is read before the
                    // Jornada object is disposed.
                    return new JavaScriptSerializer().Serialize(bll.sincronizaOcorrencia(grupo, empresa, filial, unidade, veiculo, motorista, dataOcorrencia, ocorrencia, latitude, longitude));
                }
            }
            catch (Exception caught)
            {

                // Absent parts become empty strings, and the inner exception's ToString brings its
                // own stack trace along.
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                // The three parts are joined with line breaks into a single trace entry.
                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);
                
                // The failure reply uses the RetornoRetornarCadastroOcorrencia type from the
                // collection and delivery types, carrying sucesso false and the message.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoRetornarCadastroOcorrencia() { sucesso = false, mensagem = mensagem });
                
            }
        }

        /// <summary>
        /// Looks up occurrences for the given grupo and empresa through
        /// Jornada.buscaOcorrenciaJornada. On error it uses the same failure shape as
        /// sincronizaOcorrencia.
        /// </summary>
        [WebMethod(Description = "Busca de ocorrencias para a jornada")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string buscaOcorrenciaJornada(int grupo, int empresa)
        {
            try
            {
                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(bll.buscaOcorrenciaJornada(grupo, empresa));
                }
            }
            catch (Exception caught)
            {

                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);
                
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoRetornarCadastroOcorrencia() { sucesso = false, mensagem = mensagem });
            }
        }

        /// <summary>
        /// Identifies the driver by pCpf rather than by grupo and empresa. pDtinicio is passed on
        /// as an unparsed string and pFusoHorario as an integer, for the business layer to
        /// interpret.
        /// </summary>
        [WebMethod(Description = "Sincronização de registro do Banco offline do disposito com as tabelas de jornada do Dratevio")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string Sincronizar(string pCpf, string pDtinicio, int pTipoJornada, int pFusoHorario, string pVeiculo, decimal pLatitude, decimal pLongitude)
        {
            try
            {

                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(bll.Sincronizar(pCpf, pDtinicio, pTipoJornada, pFusoHorario, pVeiculo, pLatitude, pLongitude));
                }

            }
            catch (Exception caught)
            {

                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // The failure reply carries sucesso false and the message in the
                // RetornoSincronizar shape.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaJornada.RetornoSincronizar() { sucesso = false, mensagem = mensagem });
            }
        }

        /// <summary>
        /// Serializes the result of Jornada.VerificarNomenclaturaBotoes for the given grupo and
        /// empresa.
        /// </summary>
        [WebMethod(Description = "Nomenclatura dos botões")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string VerificarNomenclaturaBotoes(int pGrupo, int pEmpresa)
        {
            try
            {
                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(bll.VerificarNomenclaturaBotoes(pGrupo, pEmpresa));
                }

            }
            catch (Exception caught)
            {
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // Unlike the other methods here, the failure reply sets only sucesso false and
                // carries no message, so the error text exists only in the trace log.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaJornada.RetornoVerificarNomenclaturaBotoes() { sucesso = false });
            }
        }

        #endregion
    }
}
