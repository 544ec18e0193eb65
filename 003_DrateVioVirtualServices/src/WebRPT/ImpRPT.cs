/*
 * Turns a batch request into generated files: SolicitarRPT receives a list of Crystal Reports
 * templates, each with a list of output items, and returns the bytes of every file it managed to
 * produce. For each call it makes a GUID-named work folder, either under the configured
 * caminhogerartemporario path or under TempRPT beside the application. For every item it loads the
 * template, points its connections at the request's database through SetOdbcConnection, sets the
 * parameters, exports to text or PDF, and reads the result back. Every step wraps its error in an
 * exception carrying a detailed message; the catch around each template logs it through GravarLog,
 * records it in the result and moves on to the next template. Temporary files and the work folder
 * are deleted at the end.
 */
using System;

using DrateVio.Virtual.OpenAccess;
using System.Collections.Generic;

using System.Linq;
using CrystalDecisions.CrystalReports.Engine;
using System.Configuration;
using System.IO;
using DrateVio.Virtual.Util.Structs.WebRPT;
using System.Text.RegularExpressions;
using DrateVio.Helpers;
using CrystalDecisions.Shared;
using QuickType;
using Newtonsoft.Json;

namespace DrateVio.Virtual.Services.WebRPT
{
    /// <summary>
    /// Holds no instance state; the static folder path and helpers are shared by every call, and
    /// each SolicitarRPT call isolates its files in its own GUID subfolder.
    /// </summary>
    public class ImpRPT
    {
        //string da temporaria
        private static readonly string tempRPTFolder = string.Format(@"{0}\TempRPT", Ambiente.AppDirectory.FullName);

        #region metodo
        /// <summary>
        /// Cria a Pasta Temporária
        /// </summary>
        /// <param name="pFolder"> pasta a ser criada </param>
        public static void CreateTempFolder(string pFolder)
        {
            

            // Does nothing when the folder already exists; CreateDirectory also creates any
            // missing parent folders.
            if (!Directory.Exists(pFolder))
            {
                Directory.CreateDirectory(pFolder);
            }
        }

        /// <summary>
        /// Exclui arquivo existente nas temporárias
        /// </summary>
        /// <param name="TempArquivo"></param>
        public static void ExcluirTempArquivo(string TempArquivo)
        {
            // A null, empty or nonexistent path is skipped without error, so callers can pass a
            // path that was never written.
            if (!string.IsNullOrEmpty(TempArquivo) && File.Exists(TempArquivo))
            {
                File.Delete(TempArquivo);
            }
        }

        /// <summary>
        /// Exclui pasta temporárias e todo seu conteúdo
        /// </summary>
        /// <param name="pFolder"></param>
        public static void ExcluirTempFolder(string pFolder)
        {
            if (!string.IsNullOrEmpty(pFolder) && Directory.Exists(pFolder))
            {
                // The true flag deletes recursively, removing every file left inside the folder,
                // not only an empty folder.
                Directory.Delete(pFolder, true);
            }

        }

        /// <summary>
        /// Imprimir RPT
        /// </summary>
        /// <param name="solicImp"> Dados necessários para a impressão do RPT</param>
        /// <returns>Arquivos gerados</returns>
        public RetSolicImp SolicitarRPT(SolicImp solicImp)
        {
            //Estrutura de retorno
            RetSolicImp _retorno = new RetSolicImp();
            //Estrutura de retorno para varios arquivos
            List<RetImpList> _retList = new List<RetImpList>();
            //variavel de construção da mensagem
            string _mensagem = "";
            // Nome da pasta temporaria
            string _tempFolder = "";

            // Path of the exported output file; declared outside the loops so the finally block
            // can delete the last one written.
            string _tempArq = "";


            // Path of the template actually loaded: either the copy written to disk or the
            // caller's caminhoRPT path.
            string _tempPath = "";


            // Output file name without folder; see the worked example where it is built.
            string _tempWord = "";

            // Row count of the last exported document, copied into QuantidadeRegistro.
            long _tempQtd = 0;



            //Preenche situação do processamento = Falha
            _retorno.SituacaoProcessamento = Situacaoprocessamento.Falha;
            //Preenche mensagem de Resposta
            _retorno.MensagemResposta = "Não foi gerado nenhum arquivo";

            //cria a pasta temporaria
            try
            {
                // Ensures the default root exists before the per-call subfolder is made, even when
                // the configured path is used instead.
                CreateTempFolder(tempRPTFolder);
                // A fresh GUID per call keeps concurrent requests from writing into the same
                // folder.
                _tempFolder = System.Guid.NewGuid().ToString();
                // Convert.ToString of a missing key returns an empty string, so an absent setting
                // and an empty one both fall back to tempRPTFolder.
                if (string.IsNullOrEmpty(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"])))
                {
                    CreateTempFolder(Path.Combine(tempRPTFolder, _tempFolder));
                }
                else
                {
                    CreateTempFolder(Path.Combine(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"]), _tempFolder));
                }

            }
            catch (Exception erroCreate)
            {
                // If the work folder cannot be made, nothing is processed: the message is logged
                // and returned with Falha.
                string _messErr = "" ;

                _messErr = erroCreate.Message == null ? "" : erroCreate.Message.ToString();
                string _messErr1 = erroCreate.InnerException == null ? "" : erroCreate.InnerException.ToString();
                string _messErr2 = erroCreate.StackTrace == null ? "" : erroCreate.StackTrace.ToString();
                _mensagem = string.Format("Erro ao criar a pasta temporaria, Message: {0}," + Environment.NewLine +
                    " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", _messErr, _messErr1, _messErr2);
                GravarLog(1, _mensagem);

                
                _retorno.MensagemResposta = _mensagem;
                _retorno.SituacaoProcessamento = Situacaoprocessamento.Falha;

                return _retorno;

            }


            // Each template gets its own try/catch/finally, so a failure in one skips the rest of
            // that template's items but not the following templates.
            foreach (Rpt rptItem in solicImp.RptList)
            {
                // Declared per template so the finally can close whichever document was open when
                // an error occurred.
                ReportDocument rd = null;
                try
                {

                    foreach (ImpItem ImpItemItem in rptItem.ImpList)
                    {
                        string _strErro;

                        try
                        {
                            // A new document is created for every output item, so each export
                            // starts from a freshly loaded template with no parameters left from
                            // the previous item.
                            rd = new ReportDocument();
                        }
                        catch (Exception erroInicializeReport)
                        {


                            string _messErr = erroInicializeReport.Message == null ? "" : erroInicializeReport.Message.ToString();
                            string _messErr1 = erroInicializeReport.InnerException == null ? "" : erroInicializeReport.InnerException.ToString();
                            string _messErr2 = erroInicializeReport.StackTrace == null ? "" : erroInicializeReport.StackTrace.ToString();
                            _mensagem = string.Format("Erro ao carregar objeto crystal report, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", _messErr, _messErr1, _messErr2);
                            // Every step's catch throws a plain Exception whose message already
                            // holds the original message, inner exception and stack trace; the
                            // original exception is not attached, so the text is the only record
                            // of it.
                            throw new Exception(_mensagem);
                        }


                        try
                        {
                            //cria o caminho do arquivo temporario
                            _tempWord = Path.GetFileName(ImpItemItem.NomePDF) +
                                string.Format("_{0}{1}", System.DateTime.Now.ToString("ssfff"),
                                Path.GetExtension(ImpItemItem.NomePDF));


                            if (string.IsNullOrEmpty(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"])))
                            {
                                // Path.Combine joins root, GUID folder and file name in that
                                // order.
                                _tempArq = Path.Combine(tempRPTFolder, _tempFolder, _tempWord);
                            }
                            else
                            {
                                _tempArq = Path.Combine(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"]),
                                          _tempFolder, _tempWord);

                            }

                            //deleta o arquivo em disco
                            ExcluirTempArquivo(_tempArq);
                        }
                        catch (Exception erroDefinicaoArquivoTemporario)
                        {

                            // The inner ToString of InnerException already includes its own
                            // message and stack, so the log text can repeat details.
                            string _messErr = erroDefinicaoArquivoTemporario.Message == null ? "" : erroDefinicaoArquivoTemporario.Message.ToString();
                            string _messErr1 = erroDefinicaoArquivoTemporario.InnerException == null ? "" : erroDefinicaoArquivoTemporario.InnerException.ToString();
                            string _messErr2 = erroDefinicaoArquivoTemporario.StackTrace == null ? "" : erroDefinicaoArquivoTemporario.StackTrace.ToString();
                            _mensagem = string.Format("Erro ao definir caminho arquivo temporario, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", _messErr, _messErr1, _messErr2);
                            throw new Exception(_mensagem);
                        }


                        try
                        {

                            //cria o caminho do arquivo RPT
                            //caso as configurações estaja invalidas não sobrescreve o arquvo no file system
                            if (!Convert.ToBoolean(ConfigurationManager.AppSettings["utilizarcaminhorpt"]))
                            {
                                // Runs when utilizarcaminhorpt is false or missing
                                // (Convert.ToBoolean of null is false); a value that is not a
                                // boolean makes Convert.ToBoolean throw, which the catch reports
                                // as a write error. Example: Nome "C:\x\Vendas.rpt" becomes
                                // "VENDAS.RPT" and then "VENDAS_07123.RPT"; uppercasing first
                                // makes the replace match the extension in any case.
                                string _nomeRPT = Path.GetFileName(rptItem.Nome).ToUpper().Replace(".RPT", string.Format("_{0}.RPT", System.DateTime.Now.ToString("ssfff")));

                                if (string.IsNullOrEmpty(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"])))
                                {
                                    _tempPath = Path.Combine(tempRPTFolder, _tempFolder, _nomeRPT);
                                }
                                else
                                {
                                    _tempPath = Path.Combine(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"]),
                                              _tempFolder, _nomeRPT);

                                }


                                //deleta o arquivo em disco
                                ExcluirTempArquivo(_tempPath);

                                //cria o arquivo em dissco
                                File.WriteAllBytes(_tempPath, rptItem.arquivoRPT);
                            }
                            else
                            {
                                // Loads the template straight from the caller's path; the finally
                                // block does not delete it in this mode.
                                _tempPath = rptItem.caminhoRPT;
                            }
                        }
                        catch (Exception erroWriteRPT)
                        {

                            string _messErr = erroWriteRPT.Message == null ? "" : erroWriteRPT.Message.ToString();
                            string _messErr1 = erroWriteRPT.InnerException == null ? "" : erroWriteRPT.InnerException.ToString();
                            string _messErr2 = erroWriteRPT.StackTrace == null ? "" : erroWriteRPT.StackTrace.ToString();
                            _mensagem = string.Format("Erro ao gravar RPT em disco, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}," + Environment.NewLine + " Caminho RPT: {3}",
                                _messErr, _messErr1, _messErr2, _tempPath);
                            throw new Exception(_mensagem);

                        }


                        //carrega o caminho do RPT
                        try
                        {
                            //carrega o caminho do RPT
                            rd.Load(_tempPath);


                        }
                        catch (Exception erroLoadCaminho)
                        {

                            // Load failed; the summary below reads the first data source
                            // connection only if the document exposes one.
                            string _messErr = erroLoadCaminho.Message == null ? "" : erroLoadCaminho.Message.ToString();
                            string _messErr1 = erroLoadCaminho.InnerException == null ? "" : erroLoadCaminho.InnerException.ToString();
                            string _messErr2 = erroLoadCaminho.StackTrace == null ? "" : erroLoadCaminho.StackTrace.ToString();
                            // Connection summary for the message; the password is written as
                            // "***", and the inner try swallows the error raised when there is no
                            // connection at index 0.
                            string str = "";
                            try
                            {
                                str = string.Format("(ServerName: {0}, UserID: {1}, PassWord: {2}, DataBaseName: {3})",
                                    rd.DataSourceConnections[0].ServerName == null ? " " : rd.DataSourceConnections[0].ServerName,
                                    rd.DataSourceConnections[0].UserID == null ? " " : rd.DataSourceConnections[0].UserID,
                                    "***",
                                    rd.DataSourceConnections[0].DatabaseName == null ? " " : rd.DataSourceConnections[0].DatabaseName);
                            }
                            catch { }
                            
                            _mensagem = string.Format("Erro ao carregar o RPT, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}," + Environment.NewLine + " Conexão: {3}," +
                                Environment.NewLine + " Caminho RPT: {4}", _messErr, _messErr1, _messErr2, str, _tempPath);
                            throw new Exception(_mensagem);

                        }

                        //Configura a conexão ODBC
                        try
                        {
                            // Must run after Load, because the connections being changed belong to
                            // the loaded template and its subreports.
                            SetOdbcConnection(rd, rptItem.conexaoBD);
                        }
                        catch (Exception erroConectODBTC)
                        {

                            string _messErr = erroConectODBTC.Message == null ? "" : erroConectODBTC.Message.ToString();
                            string _messErr1 = erroConectODBTC.InnerException == null ? "" : erroConectODBTC.InnerException.ToString();
                            string _messErr2 = erroConectODBTC.StackTrace == null ? "" : erroConectODBTC.StackTrace.ToString();
                            string str = "";
                            try
                            {
                                str = string.Format("(ServerName: {0}, UserID: {1}, PassWord: {2}, DataBaseName: {3})",
                                    rd.DataSourceConnections[0].ServerName == null ? " " : rd.DataSourceConnections[0].ServerName,
                                    rd.DataSourceConnections[0].UserID == null ? " " : rd.DataSourceConnections[0].UserID,
                                    "***",
                                    rd.DataSourceConnections[0].DatabaseName == null ? " " : rd.DataSourceConnections[0].DatabaseName);
                            }
                            catch { }

                            _mensagem = string.Format("Erro ao configurar a conexão ODBC, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}," + Environment.NewLine + " Conexão: {3}," +
                                Environment.NewLine + " Caminho RPT: {4}", _messErr, _messErr1, _messErr2, str, _tempPath);
                            throw new Exception(_mensagem);

                        }



                        //variavel para depuração
                        _strErro = "";
                        //passar os parametros de entrada na RPT
                        try
                        {
                            // Parameters are applied in list order; _strErro is updated before
                            // each SetParameterValue so the catch names the parameter being set.
                            // If Nome or Value is null, ToString throws before the update and the
                            // message shows the previous parameter or an empty one.
                            foreach (Param paramItem in ImpItemItem.ParamList)
                            {
                                _strErro = string.Format("(Nome: {0}, Valor: {1})", paramItem.Nome.ToString(),
                                    paramItem.Value.ToString());
                                rd.SetParameterValue(paramItem.Nome, paramItem.Value);


                            }

                        }
                        catch (Exception erroParam)
                        {

                            string _messErr = erroParam.Message == null ? "" : erroParam.Message.ToString();
                            string _messErr1 = erroParam.InnerException == null ? "" : erroParam.InnerException.ToString();
                            string _messErr2 = erroParam.StackTrace == null ? "" : erroParam.StackTrace.ToString();
                            string str = "";
                            try
                            {
                                str = string.Format("(ServerName: {0}, UserID: {1}, PassWord: {2}, DataBaseName: {3})",
                                    rd.DataSourceConnections[0].ServerName == null ? " " : rd.DataSourceConnections[0].ServerName,
                                    rd.DataSourceConnections[0].UserID == null ? " " : rd.DataSourceConnections[0].UserID,
                                    "***",
                                    rd.DataSourceConnections[0].DatabaseName == null ? " " : rd.DataSourceConnections[0].DatabaseName);
                            }
                            catch { }
                            // Parameter failures also report the connection and template path,
                            // built the same way as in the earlier steps.
                            _mensagem = string.Format("Erro ao configurar os parâmetros no RPT, Parâmetro: {0}," + Environment.NewLine +
                                " Message: {1}," + Environment.NewLine + " InnerException: {2}," + Environment.NewLine + " StackTrace: {3}," +
                                Environment.NewLine + " Conexão: {4}," + Environment.NewLine + " Caminho RPT: {5}", _strErro, _messErr, _messErr1, _messErr2,
                                str, _tempPath);
                            throw new Exception(_mensagem);

                        }

                        //roda a geração do arquivo a partir da RPT
                        try
                        {


                            // The pattern matches ".txt" anywhere in the name, case-insensitively:
                            // "saida.TXT" and "a.txt.pdf" both take the text branch.
                            Regex regexTXT = new Regex(@"[.]txt", RegexOptions.IgnoreCase);
                            if (regexTXT.Match(ImpItemItem.NomePDF).Success)
                            {
                                // CRLF is used as the separator text between exported values.
                                string _crlf = "\r\n";

                                ExportOptions options = new ExportOptions();
                                options.ExportDestinationType = ExportDestinationType.DiskFile;
                                options.ExportFormatType = ExportFormatType.Text;

                                //define as opções de formatação
                                CharacterSeparatedValuesFormatOptions CSVFormatOptions = new CharacterSeparatedValuesFormatOptions();
                                // No delimiter string wraps the values; together with the
                                // separator below, each value is followed by a line break.
                                CSVFormatOptions.Delimiter = "";
                                CSVFormatOptions.SeparatorText = _crlf;
                                CSVFormatOptions.ExportMode = CsvExportMode.Standard;
                                // Report and group sections are exported along with the detail
                                // rows instead of being left out.
                                CSVFormatOptions.ReportSectionsOption = CsvExportSectionsOption.Export;
                                CSVFormatOptions.GroupSectionsOption = CsvExportSectionsOption.Export;
                                options.ExportFormatOptions = CSVFormatOptions;

                                DiskFileDestinationOptions DiskOptions = new DiskFileDestinationOptions();
                                // Path.Combine with one argument returns the path unchanged; the
                                // output goes to the file name computed earlier.
                                DiskOptions.DiskFileName = Path.Combine(_tempArq);
                                options.ExportDestinationOptions = DiskOptions;



                                rd.Export(options);
                            }
                            else
                            {
                                // Any name without ".txt" is exported as PDF, whatever its
                                // extension.
                                rd.ExportToDisk(ExportFormatType.PortableDocFormat, Path.Combine(_tempArq));
                            }
                            // Rows read from the document after export, so it reflects the data
                            // actually used for this output.
                            _tempQtd = rd.Rows.Count;





                        }
                        catch (Exception erroExport)
                        {

                            string _messErr = erroExport.Message == null ? "" : erroExport.Message.ToString();
                            string _messErr1 = erroExport.InnerException == null ? "" : erroExport.InnerException.ToString();
                            string _messErr2 = erroExport.StackTrace == null ? "" : erroExport.StackTrace.ToString();
                            string str = "";
                            try
                            {
                                str = string.Format("(ServerName: {0}, UserID: {1}, PassWord: {2}, DataBaseName: {3})",
                                    rd.DataSourceConnections[0].ServerName == null ? " " : rd.DataSourceConnections[0].ServerName,
                                    rd.DataSourceConnections[0].UserID == null ? " " : rd.DataSourceConnections[0].UserID,
                                    "***",
                                    rd.DataSourceConnections[0].DatabaseName == null ? " " : rd.DataSourceConnections[0].DatabaseName);
                            }
                            catch { }
                            _mensagem = string.Format("Erro ao exportar Arquivo, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}," + Environment.NewLine + " Conexão: {3}," +
                                Environment.NewLine + " Caminho RPT: {4}", _messErr, _messErr1, _messErr2, str, _tempPath);
                            throw new Exception(_mensagem);

                        }


                        //coloca o arquivo gerado na estrutura de retorno
                        try
                        {
                            // The document is closed before the file is read; the finally block
                            // closes it again, and any error from that second close is swallowed
                            // there.
                            rd.Close();
                            rd.Dispose();
                            // The whole output file is loaded into memory and returned under the
                            // caller's NomePDF, not the timestamped temporary name.
                            byte[] _arquivo = File.ReadAllBytes(_tempArq);
                            _retList.Add(new RetImpList() { NomeArquivoGerado = ImpItemItem.NomePDF, ArquivoGerado = _arquivo, QuantidadeRegistro = _tempQtd});

                            // _mensagem is only set by a failed step, so the status turns to
                            // Sucesso on the first produced file only if nothing has failed yet. A
                            // later failure resets it to Falha, so the final result is Sucesso
                            // only when every item succeeded and at least one file was made; an
                            // empty RptList keeps the initial Falha.
                            if (_retorno.SituacaoProcessamento != Situacaoprocessamento.Sucesso && _mensagem == "")
                            {
                                _retorno.SituacaoProcessamento = Situacaoprocessamento.Sucesso;
                                _retorno.MensagemResposta = "Arquivo(s) gerado(s) com sucesso";
                            }
                        }
                        catch (Exception erroRead)
                        {

                            string _messErr = erroRead.Message == null ? "" : erroRead.Message.ToString();
                            string _messErr1 = erroRead.InnerException == null ? "" : erroRead.InnerException.ToString();
                            string _messErr2 = erroRead.StackTrace == null ? "" : erroRead.StackTrace.ToString();
                            string str = "";
                            try
                            {
                                str = string.Format("(ServerName: {0}, UserID: {1}, PassWord: {2}, DataBaseName: {3})",
                                    rd.DataSourceConnections[0].ServerName == null ? " " : rd.DataSourceConnections[0].ServerName,
                                    rd.DataSourceConnections[0].UserID == null ? " " : rd.DataSourceConnections[0].UserID,
                                    "***",
                                    rd.DataSourceConnections[0].DatabaseName == null ? " " : rd.DataSourceConnections[0].DatabaseName);
                            }
                            catch { }
                            _mensagem = string.Format("Erro ao ler arquivo exportado, Message: {0}," + Environment.NewLine +
                                " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}," + Environment.NewLine + " Conexão: {3}," +
                                Environment.NewLine + " Caminho RPT: {4}", _messErr, _messErr1, _messErr2, str, _tempPath);
                            throw new Exception(_mensagem);

                        }



                    }

                }
                catch (Exception erroRPT)
                {
                    // Logs at indent level 1; the returned message is overwritten by each new
                    // failure, so only the last error reaches the caller, while files already in
                    // _retList are still returned.
                    GravarLog(1, erroRPT.Message.ToString());

                    _retorno.SituacaoProcessamento = Situacaoprocessamento.Falha;
                    _retorno.MensagemResposta = erroRPT.Message.ToString();


                }
                finally
                {
                    //finaliza o crystal report
                    try
                    {
                        // May close an already closed document; any exception from that is ignored
                        // so cleanup continues.
                        if (rd != null)
                        {
                            rd.Close();
                            rd.Dispose();
                        }
                    }
                    catch { }


                    //exclui os arquivos em disco para n deixar rastros
                    try
                    {
                        // Deletes the written template copy only when one was made, and only the
                        // last output path of this template. Earlier outputs remain until the work
                        // folder is removed below.
                        if (!Convert.ToBoolean(ConfigurationManager.AppSettings["utilizarcaminhorpt"]))
                            ExcluirTempArquivo(_tempPath);
                        ExcluirTempArquivo(_tempArq);
                    }
                    catch { }

                }//finally
            }//foreach

            //exclui a pasta temporaria depois de todos os RPTs
            try
            {
                // Removes the whole GUID folder recursively after all templates are done,
                // including any files still inside it.
                if (string.IsNullOrEmpty(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"])))
                {
                    ExcluirTempFolder(Path.Combine(tempRPTFolder, _tempFolder));
                }
                else
                {
                    ExcluirTempFolder(Path.Combine(Convert.ToString(ConfigurationManager.AppSettings["caminhogerartemporario"]),
                              _tempFolder));

                }
            }
            catch { }


            try
            {
                // The version string is fixed, and the list is attached even when some templates
                // failed.
                _retorno.Versao = "1.00";
                _retorno.retimplist = _retList;
            }
            catch (Exception)
            {

                _retorno.SituacaoProcessamento = Situacaoprocessamento.Falha;
                _retorno.MensagemResposta = "Erro erro";
            }

            return _retorno;
        }

        /// <summary>
		/// Seta a Conexão ODBC
		/// </summary>
		/// <param name="report"></param>
		/// <param name="conexao"></param>
		/// <returns></returns>
		public static ReportDocument SetOdbcConnection(ReportDocument report, DrateVio.Virtual.Util.Structs.WebRPT.ConexaoBD conexao)
        {
            //Pega todos os DataSourceNames do Odbc
            hOdbcDataSource h = new hOdbcDataSource();
            // Names of installed ODBC drivers, as returned by the helper; the choice of connection
            // string below depends on them.
            List<string> drivers = h.GetDriverNames();
            //Driver escolhido
            string driverAguardado = "";

            //SE TIVER ESSES DRIVERS PRIORIZAR ELES DEPOIS DE ENCONTRAR, PROCURA QUALQUER UM COM POSTGRES NO NOME
            if (drivers.Exists(x => x == "PostgreSQL"))
                driverAguardado = "PostgreSQL";
            else if (drivers.Exists(x => x == "PostgreSQL Unicode"))
                driverAguardado = "PostgreSQL Unicode";
            else if (drivers.Exists(x => x == "PostgreSQL ANSI"))
                driverAguardado = "PostgreSQL ANSI";
            else
            {
                // Fallback: the first driver whose name contains "PostgreSQL", matched
                // case-sensitively.
                driverAguardado = drivers.Where(x => !string.IsNullOrEmpty(x) && x.Contains("PostgreSQL")).FirstOrDefault();
                //Retornando o padrão da conexão ao usuário porque o PostgreSQL não foi encontrado
                if (driverAguardado == null)
                {
                    // With no PostgreSQL driver, the report keeps the connection stored in the
                    // template and no logon is applied.
                    return report;
                }
            }

            // Logon for the main report; a null password is passed as an empty string.
            report.SetDatabaseLogon(conexao.Usuario, string.IsNullOrEmpty(conexao.Senha) ? "" :
                conexao.Senha, conexao.Servidor, conexao.Banco);

            //joga no report
            foreach (CrystalDecisions.Shared.IConnectionInfo connection in report.DataSourceConnections)
            {
                // Without a port, the server value is used as given. With a port, an ODBC
                // connection string is built: Servidor "db01", Porta "5432" and driver "PostgreSQL
                // Unicode" give "Driver={PostgreSQL Unicode};Server=db01;Port=5432;".
                if (string.IsNullOrEmpty(conexao.Porta))
                    connection.SetConnection(conexao.Servidor, conexao.Banco, conexao.Usuario,
                        string.IsNullOrEmpty(conexao.Senha) ? "" : conexao.Senha);
                else
                    connection.SetConnection("Driver=" + "{" + driverAguardado + "};Server=" + conexao.Servidor + ";Port=" + conexao.Porta + ";",
                        conexao.Banco, conexao.Usuario,
                        string.IsNullOrEmpty(conexao.Senha) ? "" : conexao.Senha);
            }

            //joga no sub
            foreach (ReportDocument subReport in report.Subreports)
            {
                // Subreports keep their own connections, so each one gets the same settings;
                // otherwise subreports would still query the template's original source.
                foreach (CrystalDecisions.Shared.IConnectionInfo connection in subReport.DataSourceConnections)
                {
                    if (string.IsNullOrEmpty(conexao.Porta))
                        connection.SetConnection(conexao.Servidor, conexao.Banco, conexao.Usuario,
                            string.IsNullOrEmpty(conexao.Senha) ? "" : conexao.Senha);
                    else
                        connection.SetConnection("Driver=" + "{" + driverAguardado + "};Server=" + conexao.Servidor + ";Port=" + conexao.Porta + ";",
                            conexao.Banco, conexao.Usuario,
                            string.IsNullOrEmpty(conexao.Senha) ? "" : conexao.Senha);
                }
            }

            // Returns the same instance it received; the caller ignores the return value and
            // relies on the changes made to it.
            return report;

        }

        /// <summary>
        /// Grava o Log no arquivo
        /// </summary>
        /// <param name="identyLevel"></param>
        /// <param name="textToWrite"></param>
        public static void GravarLog(int identyLevel, string textToWrite)
        {
            // Every message goes to the console, whether or not file logging is on.
            Console.WriteLine(textToWrite);
            // The WebRptGerarLog key must exist, since ToLower on a missing (null) value throws;
            // any case of "true" enables the file.
            if (ConfigurationManager.AppSettings["WebRptGerarLog"].ToLower() == "true")
            {
                // Opens Log.txt in the application directory in append mode, creating it if
                // needed.
                using (StreamWriter streamWriter = new StreamWriter(Ambiente.AppDirectory.FullName + "\\Log.txt", true))
                {

                    // An empty message is written as a bare line, with no indent or timestamp.
                    if (string.IsNullOrEmpty(textToWrite))
                    {
                        streamWriter.WriteLine(textToWrite);
                    }
                    else
                    {
                        string str = string.Empty;
                        // One tab per level: level 1 gives one tab; zero or a negative level gives
                        // none.
                        for (int index = 0; index < identyLevel; ++index)
                            str += "\t";
                        // The timestamp uses DateTime.Now in the current culture's default format,
                        // followed by " : " and the text.
                        streamWriter.WriteLine(str + string.Format("{0} : ", DateTime.Now) + textToWrite);

                    }

                    // Close is redundant with the using block's Dispose but flushes the text at
                    // the same point.
                    streamWriter.Close();

                }
            }
        }

        #endregion
    }
}
