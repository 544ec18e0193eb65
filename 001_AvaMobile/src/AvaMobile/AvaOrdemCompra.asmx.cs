/*
 * Exposes pending purchase orders to mobile clients through the single web method
 * buscaOrdensPendentes. That method builds a connection with GetConnection, calls
 * OrdemCompra.RetornarOrdens for the driver's CPF inside a using block, and returns the result as
 * a JSON string.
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
    /// Web Service para comunição com dispositivos móveis 
    /// <BR>Versão: 16.10.0
    /// </summary>
    [WebService(Namespace = "http://www.dratevio.com.br/avamobile", Name = "AvaMobile", Description = "Web Service para comunição com dispositivos móveis <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AvaOrdemCompra : System.Web.Services.WebService
    {
        /// <summary>
        /// Uses the same per-call connection setup as the other services: ";unicode=true" is
        /// appended only when the client encoding check matches "unicode" or "utf8" and the
        /// lowercased string does not already contain the flag.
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

        [WebMethod(Description = "Buscar Ordens de compra pendentes")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string buscaOrdensPendentes(string cpfMotorista)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.OrdemCompra bll = new DrateVio.Virtual.BLL.AvaMobile.OrdemCompra(GetConnection()))
                {
                    // The CPF is the only filter passed on, and serialization happens before the
                    // OrdemCompra object is disposed.
                    return new JavaScriptSerializer().Serialize(bll.RetornarOrdens(cpfMotorista));
                }

            }
            catch (Exception caught)
            {

                // Absent parts become empty strings, and the inner exception's ToString brings its
                // own stack trace into the single trace entry.
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // The failure reply uses the RetornoBuscaQuestionarioVeiculo type with only
                // sucesso false, so the message stays in the trace log.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaCheckList.RetornoBuscaQuestionarioVeiculo() { sucesso = false });
            }
        }
      

        #endregion
    }
}
