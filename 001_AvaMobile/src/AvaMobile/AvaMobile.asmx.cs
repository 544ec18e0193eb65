/*
 * Serves general mobile operations as ASMX web methods: login and vehicle checks, parameter
 * lookup, vehicle suggestion, service version, binary file upload, device registration and
 * notifications. Each method except versaoWebservice builds a connection through GetConnection
 * inside its try block. It then delegates, inside a using block, to one business-layer object:
 * Jornada, AvaColetaEntrega or the business-layer AvaMobile. Most results are serialized to JSON
 * strings, while VerificaParametro returns an XmlDocument and the two notification methods return
 * nothing. Errors go to the trace log, except in integrarArquivo and informacaoDispositivo, which
 * report them only through the message in the failure JSON.
 */
using System;
using System.ComponentModel.Design;
using System.Linq;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.AvaMobile;
using System.Web;
using System.Web.Services;
using System.Xml.Schema;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.BLL.AvaMobile;
using System.Configuration;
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
    public class AvaMobile : System.Web.Services.WebService
    {
        /// <summary>
        /// Builds a fresh connection per call. When the client encoding check matches "unicode" or
        /// "utf8" and the lowercased connection string lacks "unicode=true", the flag is appended,
        /// so "Server=db" becomes "Server=db;unicode=true".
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
        /// The CPF and password are handed to Jornada.VerificarLogin unchanged; this method does no
        /// checking of its own.
        /// </summary>
        [WebMethod(Description = "Validar se CPF é válido e existe na Base")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string VerificarLogin(string pCpf, string pSenha)
        {
            try
            {
                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    // Serialized inside the using block, before the Jornada object is disposed.
                    return new JavaScriptSerializer().Serialize(bll.VerificarLogin(pCpf, pSenha));
                }
                
            }
            catch (Exception caught)
            {

                // Absent parts become empty strings before being joined into one trace entry.
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                // The failure reply also sets encontrado false, so a client that reads only that
                // flag sees a failed call as not found.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaJornada.RetornoVerificarLogin() { sucesso = false, mensagem = mensagem, encontrado = false });
            }
        }

        /// <summary>
        /// Returns an XmlDocument and has no ScriptMethod attribute, so callers receive XML rather
        /// than JSON. On failure the response is null, and the error exists only in the trace log.
        /// </summary>
        [WebMethod(Description = "Verificação de parâmetro")]
        public XmlDocument VerificaParametro(int pGrupo, int pEmpresa, string pMotorista, string pParametro)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaColetaEntrega bll = new DrateVio.Virtual.BLL.AvaColetaEntrega(GetConnection()))
                {
                    return bll.VerificaParametro(pGrupo, pEmpresa, pMotorista, pParametro);
                }
            }
            catch (Exception caught)
            {
                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);

                return null;
            }
        }

        /// <summary>
        /// Looks the plate up through Jornada.BuscarVeiculo and serializes the result.
        /// </summary>
        [WebMethod(Description = "Verificar se um veículo existe")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string VerificarVeiculo(string pPlaca)
        {
            try
            {
                using (DrateVio.Virtual.BLL.Jornada bll = new DrateVio.Virtual.BLL.Jornada(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(bll.BuscarVeiculo(pPlaca));
                }

            }
            catch (Exception caught)
            {

                string mensagem = caught.Message == null ? "" : caught.Message.ToString();
                string innerException = caught.InnerException == null ? "" : caught.InnerException.ToString();
                string stackTrace = caught.StackTrace == null ? "" : caught.StackTrace.ToString();

                string Logerrorgeral = string.Format("Message: {0};\r\n InnerException: {1};\r\n StackTrace: {2}", mensagem, innerException, stackTrace);
                System.Diagnostics.Trace.TraceError(Logerrorgeral);
                
                // As with login, encontrado is set false on failure alongside sucesso false and
                // the message.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaJornada.RetornoRetornarVeiculo() { sucesso = false, mensagem = mensagem, encontrado = false });

            }
        }


        /// <summary>
        /// Suggests a vehicle for pMotorista within the given grupo and empresa through the
        /// business-layer AvaMobile object.
        /// </summary>
        [WebMethod(Description = "Sugestão de veículo")]
        [ScriptMethod(ResponseFormat = ResponseFormat.Json)]
        public string sugerirVeiculo(int pGrupo, int pEmpresa, string pMotorista)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.AvaMobile bll = new DrateVio.Virtual.BLL.AvaMobile.AvaMobile(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(bll.sugerirVeiculo(pGrupo, pEmpresa, pMotorista));
                }
            }
            catch (Exception caught)
            {
                System.Diagnostics.Trace.TraceError(caught.ToString());
                // The failure reply sets only encontrado false, with no message, so the cause is
                // visible only in the trace entry written just above.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.retornoSugerirVeiculo() { encontrado = false });
                
            }
        }

        /// <summary>
        /// Reads the "versao" app setting without opening any connection. When the key is missing,
        /// the indexer returns null, ToString throws a NullReferenceException, and the catch
        /// substitutes "0.0.0". The version is returned as JSON inside a RetornoVersaoWS object
        /// under versaows.
        /// </summary>
        [WebMethod(Description="Versão do WebService")]
        public string versaoWebservice()
        {
            string versao = "";
            try
            {
                versao = System.Configuration.ConfigurationManager.AppSettings["versao"].ToString();
            }
            catch (Exception caught)
            {
                versao = "0.0.0";
            }    

            return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaMobile.AvaMobile.RetornoVersaoWS() { versaows = versao });
        }

        /// <summary>
        /// Passes all eighteen arguments to integraArquivo in the same order. conteudo arrives as a
        /// string and is handed over without decoding here, and the item, typed-in filial and
        /// unidade, and binary type values are not checked in this method.
        /// </summary>
        [WebMethod(Description = "Integração de arquivos binarios")]
        public string integrarArquivo(int tipodocumento, int grupo, int empresa, int filial, int unidade, int diferenciadornumero, int serie,
                                              int numerosequencia, int numerosequenciaitem, string cnpjcpfcodigo, string dtemissao,
                                              string nomearquivo, string extensao, string conteudo, int numeroSequenciaItemItem,
                                              int filialDigitado, int unidadeDigitado, int tipoArquivoBinario)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.AvaMobile bll = new DrateVio.Virtual.BLL.AvaMobile.AvaMobile(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(
                        bll.integraArquivo(tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numerosequencia,
                        numerosequenciaitem, cnpjcpfcodigo, dtemissao, nomearquivo, extensao, conteudo,
                        numeroSequenciaItemItem, filialDigitado, unidadeDigitado, tipoArquivoBinario));
                }
            }
            catch (Exception caught)
            {
                // The failure reply uses the RetornoPadrao type with sucesso false and the
                // exception message.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaChat.RetornoPadrao() { sucesso = false, mensagem = caught.Message });
            }
        }


        /// <summary>
        /// Returns nothing, so callers get no signal of success or failure; an exception is only
        /// written to the trace log.
        /// </summary>
        [WebMethod(Description="Envia notificação para um dispositivo")]
        public void enviaNotificacao(string tituloMensagem, string corpoMensagem, string idDispositivo)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.AvaMobile bll = new DrateVio.Virtual.BLL.AvaMobile.AvaMobile(GetConnection()))
                {
                    bll.enviaNotificacao(tituloMensagem, corpoMensagem, idDispositivo);
                }
            }
            catch (Exception caught)
            {
                System.Diagnostics.Trace.TraceError(caught.ToString());
            }
        }


        /// <summary>
        /// Same flow as enviaNotificacao but with no device id, delegating to
        /// enviaNotificacaoTodosDispositivos.
        /// </summary>
        [WebMethod(Description = "Envia notificação para um dispositivo")]
        public void enviaNotificacaoTodosDispositivos(string tituloMensagem, string corpoMensagem)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.AvaMobile bll = new DrateVio.Virtual.BLL.AvaMobile.AvaMobile(GetConnection()))
                {
                    bll.enviaNotificacaoTodosDispositivos(tituloMensagem, corpoMensagem);
                }
            }
            catch (Exception caught)
            {
                System.Diagnostics.Trace.TraceError(caught.ToString());
            }
        }


        /// <summary>
        /// Hands the device and app details, including idFirebase and the user code, to the
        /// business layer unchanged and returns its serialized reply. versaoWs is whatever the
        /// client reports, not the "versao" setting read by versaoWebservice.
        /// </summary>
        [WebMethod(Description = "Cadastra dispositivo")]
        public string informacaoDispositivo(string versaoApp, string versaoWs, string marca, string modelo, string versaoSo,
                                            string idFirebase, int codigoUsuario, string numeroSerial, string contaEmail, string contatoTelefone)
        {
            try
            {
                using (DrateVio.Virtual.BLL.AvaMobile.AvaMobile bll = new DrateVio.Virtual.BLL.AvaMobile.AvaMobile(GetConnection()))
                {
                    return new JavaScriptSerializer().Serialize(
                        bll.informacaoDispositivo(versaoApp,  versaoWs,  marca,  modelo,  versaoSo,
                                            idFirebase,  codigoUsuario,  numeroSerial,  contaEmail,  contatoTelefone));
                }
            }
            catch (Exception caught)
            {
                // The failure reply is a RetornoPadrao with sucesso false and the exception
                // message.
                return new JavaScriptSerializer().Serialize(new DrateVio.Virtual.Types.AvaChat.RetornoPadrao() { sucesso = false, mensagem = caught.Message });
            }
        }

    

        #endregion
    }
}
