/*
 * Exposes collection and delivery operations to mobile clients as ASMX web methods. Each call
 * builds its own connection through GetConnection inside a try block. It wraps that connection in
 * the business-layer AvaColetaEntrega object within a using block and returns that object's
 * result, mostly as a JSON string, so no state is kept between calls. SincronizarOcorrencia first
 * packs its many flat parameters into an InserirOcorrencia through criarInserirOcorrencia. On an
 * exception every method writes a trace error and returns a serialized failure object with sucesso
 * false and the message, except TesteRetornaBlob, which returns null.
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
    /// Web Service para comunição com dispositivos móveis para integração das coletas e entregas.
    /// <BR>Versão: 16.10.0
    /// </summary>
    [WebService(Namespace = "http://www.dratevio.com.br/avacoletaentrega", Name = "AvaColetaEntrega", Description = "Web Service para comunição com dispositivos móveis para integração das coletas e entregas. <BR> Versão: 16.10.0")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class AvaColetaEntrega : System.Web.Services.WebService
    {

        /// <summary>
        /// Builds a new connection for each call and appends ";unicode=true" when the client
        /// encoding check passes and the flag is not already there. For example, with a client
        /// encoding of "UTF8" and a connection string "Server=db;Database=x", the lowercased
        /// encoding is "utf8" and the string has no "unicode=true", so it becomes
        /// "Server=db;Database=x;unicode=true". A string that already holds "Unicode=True" is left
        /// alone because the search runs on the lowercased text.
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
        /// The result is serialized to JSON here and returned as a string, so SOAP callers receive
        /// the JSON text inside a string element; ScriptMethod only sets the format used for script
        /// calls.
        /// </summary>
        [WebMethod(Description = "Retornar ocorrências do Dratevio")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string RetornarCadastroOcorrencia(int pGrupo, int pEmpresa)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
                {
                    // Serialization happens inside the using block, so the result is fully read
                    // before the business object is disposed.
                    return new JavaScriptSerializer().Serialize(bll.RetornarCadastroOcorrencia(pGrupo, pEmpresa));
                }
            }
            catch (Exception caught)
            {

                // Each part falls back to an empty string when absent. The inner exception is
                // rendered with ToString, so its type, message and own stack trace all go into the
                // log.
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                // Writes through System.Diagnostics trace, so the entry reaches whatever trace
                // listeners the application configures.
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // Only the message goes back to the client; the inner exception and stack trace
                // stay in the trace log.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoRetornarCadastroOcorrencia() { sucesso = false, mensagem = mensagem });

            }
        }
        /// <summary>
        /// All twenty-five parameters arrive flat, with the dates and the emissor code as unparsed
        /// strings. Adding a field means changing this signature, the call below and
        /// criarInserirOcorrencia together.
        /// </summary>
        [WebMethod(Description = "Sincronizar ocorrencias do aplicativo com o dratevio")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string SincronizarOcorrencia(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadornumero, int pSerie, int pNumero, string pVeiculo, string pMotorista, string pDataOcorrencia, int pNota, int pOcorrencia, decimal pLatitude, decimal pLongitude, int pEntregue, int pTipoDocumento, string pChaveAcesso, string pObservacao, double pAltura, double pLargura, double pComprimento, int pQuantidade, int pPossuiImagem, string pCnpjCpfCodigoEmissor, string pDtEmissao)
        {
            try
            {

                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
                {
                    DrateVio.Virtual.Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia inserirOcorrencia = new DrateVio.Virtual.Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia();

                    // criarInserirOcorrencia fills and returns the same instance created just
                    // above, so the reassignment keeps the same object.
                    inserirOcorrencia = this.criarInserirOcorrencia(inserirOcorrencia, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadornumero, pSerie, pNumero, pVeiculo, pMotorista, pDataOcorrencia, pNota, pOcorrencia, pLatitude, pLongitude, pEntregue, pTipoDocumento, pChaveAcesso, pObservacao, pAltura, pLargura, pComprimento, pQuantidade, pPossuiImagem, pCnpjCpfCodigoEmissor, pDtEmissao);

                    // The business layer already returns a string, so it is passed back as is,
                    // with no serializer here, unlike the cadastro method.
                    return bll.SincronizarOcorrencia(inserirOcorrencia);

                }
            }
            catch (Exception caught)
            {

                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // JSON is built in this method only on failure, using the
                // RetornoSincronizarOcorrencia shape with sucesso false and the message.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoSincronizarOcorrencia() { sucesso = false, mensagem = mensagem });
            }
        }

        [WebMethod(Description = "Retonar informações dos documentos da composição do manifesto")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string RetornarDocumentosComposicaoManifesto(int pGrupo, int pEmpresa, string pCnpjCpfCodigo)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
                {
                    // The business layer produces the JSON itself, so this method returns its
                    // string unchanged.
                    return bll.RetornarDocumentosComposicaoManifestoAsJson(pGrupo, pEmpresa, pCnpjCpfCodigo);
                }
            }
            catch (Exception caught)
            {
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoRetornarDocumentosComposicaoManifesto() { sucesso = false, mensagem = mensagem });
            }
        }

        /// <summary>
        /// Returns raw bytes and has no ScriptMethod attribute, so the SOAP serializer carries them
        /// as base64 rather than as JSON.
        /// </summary>
        [WebMethod(Description = "Teste Retorno blob")]
        public Byte[] TesteRetornaBlob(int id)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
                {
                    return bll.TesteBlob(id);
                }
            }
            catch (Exception caught)
            {
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);
                // On failure the caller gets a null response, and the error detail exists only in
                // the trace log.
                return null;
            }

        }

        /// <summary>
        /// pSaidaChegada and pOdometro go to the business layer untouched; this method does no
        /// validation of its own.
        /// </summary>
        [WebMethod(Description = "Saida/Chegada Veiculo")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string saidaChegadaVeiculo(int pGrupo, int pEmpresa, string pCnpjCpfCodigo, string pVeiculo, int pOdometro, int pSaidaChegada)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
	            {	        
                    return new JavaScriptSerializer().Serialize(bll.saidaChegadaVeiculo(pGrupo, pEmpresa, pCnpjCpfCodigo, pVeiculo, pOdometro, pSaidaChegada));

	            }
            }
            catch (Exception caught)
            {
                // Logs the whole exception through ToString, which already puts the type, message,
                // inner exception and stack trace into one entry.
                System.Diagnostics.Trace.TraceError(caught.ToString());
                // The failure reply carries sucesso false and the exception message in the
                // RetornoSaidaChegadaVeiculo shape.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaColetaEntrega.RetornoSaidaChegadaVeiculo() { sucesso = false, mensagem = caught.Message });
            }
        }

        #region Métodos Aux

        /// <summary>
        /// Copies each argument onto the property of the same name on the given instance and
        /// returns that instance, so it changes its input rather than making a new object. No value
        /// is checked or converted here, and strings such as the dates and the access key pass
        /// through exactly as received.
        /// </summary>
        private DrateVio.Virtual.Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia criarInserirOcorrencia(DrateVio.Virtual.Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia inserirOcorrencia, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadornumero, int pSerie, int pNumero, string pVeiculo, string pMotorista, string pDataOcorrencia, int pNota, int pOcorrencia, decimal pLatitude, decimal pLongitude, int pEntregue, int pTipoDocumento, string pChaveAcesso, string pObservacao, double pAltura, double pLargura, double pComprimento, int pQuantidade, int pPossuiImagem, string pCnpjCpfCodigoEmissor, string pDtEmissao)
        {
            inserirOcorrencia.pGrupo = pGrupo;
            inserirOcorrencia.pEmpresa = pEmpresa;
            inserirOcorrencia.pFilial = pFilial;
            inserirOcorrencia.pUnidade = pUnidade;
            inserirOcorrencia.pDiferenciadornumero = pDiferenciadornumero;
            inserirOcorrencia.pSerie = pSerie;
            inserirOcorrencia.pNumero = pNumero;
            inserirOcorrencia.pVeiculo = pVeiculo;
            inserirOcorrencia.pMotorista = pMotorista;
            inserirOcorrencia.pDataOcorrencia = pDataOcorrencia;
            inserirOcorrencia.pNota = pNota;
            inserirOcorrencia.pOcorrencia = pOcorrencia;
            inserirOcorrencia.pLatitude = pLatitude;
            inserirOcorrencia.pLongitude = pLongitude;
            inserirOcorrencia.pEntregue = pEntregue;
            inserirOcorrencia.pTipoDocumento = pTipoDocumento;
            inserirOcorrencia.pChaveAcesso = pChaveAcesso;
            inserirOcorrencia.pObservacao = pObservacao;
            inserirOcorrencia.pComprimento = pComprimento;
            inserirOcorrencia.pAltura = pAltura;
            inserirOcorrencia.pLargura = pLargura;
            inserirOcorrencia.pQuantidade = pQuantidade;
            inserirOcorrencia.pPossuiImagem = pPossuiImagem;
            inserirOcorrencia.pCnpjCpfCodigoEmissor = pCnpjCpfCodigoEmissor;
            inserirOcorrencia.pDtEmissao = pDtEmissao;

            return inserirOcorrencia;
        }
        #endregion

        #endregion        
    }
}
