/*
 * Queries the service-invoice integration web service for one already-issued document and returns
 * its PDF or XML. The constructor loads the configuration for one group, company, branch and unit,
 * and every later call reads its URLs, directories and keys. Each query method follows the same
 * path: GerarArquivoConsulta builds a single-number request, the request and reply are written to
 * disk as XML, the endpoint is chosen by emission environment, and ProcessaRetornoConsulta picks
 * the matching document from the reply. The PDF variants decode the base64 PDF and store it in the
 * database, while PegarXmlEnvioPrefeitura decodes the base64 XML instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.Util;
using Types = DrateVio.Virtual.Types;
using BLL = DrateVio.Virtual.BLL;
using DAL = DrateVio.Virtual.DAL;
using DrateVio.Virtual.Types.NFSe;
using System.Data.SqlClient;
using System.Data;
using System.IO;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Util.TaskThread;
using System.ServiceModel.Administration;
using System.ServiceModel;
using System.Net.Mail;
using DrateVio.Virtual.Types.Enums;
using DrateVio.Virtual.BLL.PafEcf.Utilitarios;

namespace DrateVio.Virtual.Services.NFSe
{
    using WS = DrateVio.Virtual.Services.WS.NFSe.Migrate.InvoiCyRecepcao;

    /// <summary>
    /// Holds one connection and one loaded configuration, so an instance serves queries for the
    /// unit it was built with, even though each method takes those keys again.
    /// </summary>
    public class MIGRATE_Consulta
    {
        /// <summary>
        /// Shared by the BLL objects created in the query methods to store the access key and the
        /// PDF.
        /// </summary>
        private AvaConnection conexao;
        /// <summary>
        /// Loaded once in the constructor for the Migrate integrator; supplies endpoint URLs, the
        /// emission environment, export directories, the issuer CNPJ and the partner key.
        /// </summary>
        private Configuracao configuracao;

        public MIGRATE_Consulta(DrateVio.Virtual.OpenAccess.AvaConnection pConexao, Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade)
        {
            this.conexao = pConexao;
            this.configuracao = new Configuracao(pConexao);
            // Must run before any query, since GerarArquivoConsulta and the URL choice read the
            // values it loads.
            this.configuracao.Carregar(pGrupo, pEmpresa, pFilial, pUnidade, DrateVio.Virtual.Types.NFSe.Enums.Integradora.Migrate);
        }

        public Types.NFSe.RetornoNFSe ExportarDANFSe(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // The result echoes the requested keys, so the caller can match the reply to its
            // request even when the query fails.
            Types.NFSe.RetornoNFSe retorno = new Types.NFSe.RetornoNFSe();
            retorno.Grupo = pGrupo;
            retorno.Empresa = pEmpresa;
            retorno.Filial = pFilial;
            retorno.Unidade = pUnidade;
            retorno.DiferenciadorNumero = pDiferenciadorNumero;
            retorno.Serie = pSerie;
            retorno.NumeroSequencia = pNumero;
            retorno.TipoDocumento = Types.Enums.TipoDocumento.NotaFiscalServico;

            //--------------------------------------------------------------------------------------------------------------
            WS.InvoiCy recepcao = new WS.InvoiCy();
            WS.Invoicyretorno retorno_xml = new WS.Invoicyretorno();
            // Second-resolution timestamp shared by the request and reply file names, so both
            // files of one call carry the same suffix, e.g. env-20240101120000.xml and
            // retCons-20240101120000.xml.
            String identificador = System.DateTime.Now.ToString("yyyyMMddHHmmss");


            // The same number is passed as both start and end of the range, so the query covers
            // one RPS; the flags ask for the PDF as base64 and not the complete XML.
            recepcao = GerarArquivoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pNumero, pNumero, pSerie, false, true);

            #region Gravar Arquivo Xml
            /////////////////////////////////////////////////////
            ///Gera Arquivo de Envio
            /////////////////////////////////////////////////////

            try
            {

                // The empty catch means a failure to write this trace file never stops the query.
                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(recepcao), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.SolicitacaoConsulta, String.Format("env-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            WS.recepcao ws_recepcao = new WS.recepcao();

            // Any environment other than production goes to the homologation URL.
            ws_recepcao.Url = (this.configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? this.configuracao.UrlProducaoMigrate : this.configuracao.UrlHomologacaoMigrate);
            // This call sits outside every try block, so a web service or network failure reaches
            // the caller as an exception instead of a message in retorno.
            retorno_xml = ws_recepcao.Execute(recepcao);

            #region Gravar Arquivo Xml
            /////////////////////////////////////////////////////
            ///Gera Arquivo de Retorno
            /////////////////////////////////////////////////////

            try
            {

                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(retorno_xml), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.RetornoConsulta, String.Format("retCons-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            //--------------------------------------------------------------------------------------------------------------
            try
            {
                // Returns null when no message has code 100 or no returned document has this
                // number; a conversion or parse failure is caught below.
                Types.NFSe.Documento documento = ProcessaRetornoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, retorno_xml);

                if (documento != null)
                {

                    #region --> CHAVE DE ACESSO

                    using (BLL.NFSe.NotaFiscalServico notaFiscalServico = new BLL.NFSe.NotaFiscalServico(this.conexao))
                    {
                        // Runs before the PDF is stored or written, so a failure here leaves
                        // neither the database row nor the file in place.
                        notaFiscalServico.PegarChaveAcessoNFSe(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero); 
                    }

                    #endregion

                    // One file per number, e.g. DANFSe-123.pdf, so a later export of the same
                    // number replaces the earlier file.
                    string caminho_arquivo = System.IO.Path.Combine(this.configuracao.DiretorioExportacao.DANFSe, "DANFSe-" + pNumero + ".pdf");
                    //Gera o Arquivo PDF

                    byte[] dadosPDF = Convert.FromBase64String(documento.DocPDF);

                    #region --> GRAVAR ARQUIVO DA DANFSE PDF NO BANCO DE DADOS NFSE.

                    using (BLL.Arquivo.ArquivoBinario arquivo = new BLL.Arquivo.ArquivoBinario(conexao))
                    {
                        // Stores the PDF with the value 1 in that argument, whereas GerarDANFSe
                        // passes 10.
                        arquivo.insertPDFNotaFiscalServico(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, 1, dadosPDF);
                    }

                    #endregion

                    // FileMode.Create truncates an existing file of the same name.
                    using (FileStream stream = new FileStream(caminho_arquivo, FileMode.Create))
                    {
                        stream.Write(dadosPDF, 0, dadosPDF.Length);
                        stream.Close();
                    }
                    retorno.CaminhoDANFSe = caminho_arquivo;
                    retorno.Mensagem = "Arquivo PDF Gerado Com Sucesso.";
                    // Aprovado is set only after the database insert and the file write have both
                    // succeeded.
                    retorno.SituacaoProcessamento = Types.NFSe.Enums.SituacaoProcessamento.Aprovado;

                }
                else
                {
                    retorno.Mensagem = "Documento não encontrado na integradora.";
                    // Reached when the integrator answered but had no code-100 document matching
                    // this number.
                    retorno.SituacaoProcessamento = Types.NFSe.Enums.SituacaoProcessamento.NaoEnviado;
                }
            }
            catch (Exception ex)
            {
                // On failure only the message is filled in, with the exception text and inner
                // exception separated by a tab; SituacaoProcessamento keeps its initial value.
                retorno.Mensagem = String.Format("{0}\t{1}", ex.Message, ex.InnerException);
            }
            //--------------------------------------------------------------------------------------------------------------
            return retorno;
        }

        /// <summary>
        /// Passes the PDF bytes returned by GerarDANFSe to FileHelper.ReadTextFile and returns the
        /// text it yields.
        /// </summary>
        public string GerarDANFSeMemo(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            return DrateVio.Virtual.Util.FileHelper.ReadTextFile(this.GerarDANFSe(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero));
        }

        /// <summary>
        /// Runs the same query as ExportarDANFSe but writes no PDF file and does not fetch the
        /// access key; the decoded bytes are stored in the database and returned.
        /// </summary>
        public byte[] GerarDANFSe(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            WS.InvoiCy recepcao = new WS.InvoiCy();
            WS.Invoicyretorno retorno_xml = new WS.Invoicyretorno();

            // Shared suffix for the request and reply trace files of this call.
            string identificador = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            //Gerar envio de consulta de um rps para pegar a danfe

            recepcao = GerarArquivoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pNumero, pNumero, pSerie, false, true);

            #region Gravar Arquivo Xml

            try
            {
                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(recepcao), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.SolicitacaoConsulta, String.Format("env-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            WS.recepcao ws_recepcao = new WS.recepcao();

            ws_recepcao.Url = (this.configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? this.configuracao.UrlProducaoMigrate : this.configuracao.UrlHomologacaoMigrate);
            // A web service failure is not caught here and propagates to the caller.
            retorno_xml = ws_recepcao.Execute(recepcao);


            #region Gravar Arquivo Xml
            /////////////////////////////////////////////////////
            ///Gera Arquivo de Retorno
            /////////////////////////////////////////////////////

            try
            {

                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(retorno_xml), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.RetornoConsulta, String.Format("retCons-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            try
            {
                // Any failure from here on, including a bad base64 string or a failed insert, is
                // swallowed, and the method returns null.
                Types.NFSe.Documento documento = ProcessaRetornoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, retorno_xml);

                if (documento != null)
                {

                    //Gera o Arquivo PDF
                    byte[] dadosPDF = Convert.FromBase64String(documento.DocPDF);

                    #region --> GRAVAR ARQUIVO DA DANFSE PDF NO BANCO DE DADOS NFSE.

                    using (BLL.Arquivo.ArquivoBinario arquivo = new BLL.Arquivo.ArquivoBinario(conexao))
                    {
                        // Stores the PDF with the value 10 in the argument where ExportarDANFSe
                        // passes 1.
                        arquivo.insertPDFNotaFiscalServico(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, 10, dadosPDF);
                    }

                    #endregion

                    // The caller receives the raw PDF bytes; null signals either no match or a
                    // processing failure.
                    return dadosPDF;
                }
            }
            catch (Exception)
            {

            }

            return null;
        }

        /// <summary>
        /// Devolve o XML enviado para a prefeitura
        /// </summary>
        public string PegarXmlEnvioPrefeitura(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // Asks the integrator for the complete XML of one RPS and returns it as text, or null
            // when it is not found or cannot be decoded.
            WS.InvoiCy recepcao = new WS.InvoiCy();
            WS.Invoicyretorno retorno_xml = new WS.Invoicyretorno();

            String identificador = System.DateTime.Now.ToString("yyyyMMddHHmmss");

            // The flags are the reverse of the PDF methods: complete XML is requested and the
            // base64 PDF is not.
            recepcao = GerarArquivoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pNumero, pNumero, pSerie, true, false);

            #region Gravar Arquivo Xml

            try
            {
                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(recepcao), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.SolicitacaoConsulta, String.Format("env-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            WS.recepcao ws_recepcao = new WS.recepcao();

            ws_recepcao.Url = (this.configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? this.configuracao.UrlProducaoMigrate : this.configuracao.UrlHomologacaoMigrate);
            // As in the other queries, an exception from the web service is not caught and reaches
            // the caller.
            retorno_xml = ws_recepcao.Execute(recepcao);


            #region Gravar Arquivo Xml
            /////////////////////////////////////////////////////
            ///Gera Arquivo de Retorno
            /////////////////////////////////////////////////////

            try
            {

                DrateVio.Virtual.Util.Xml.SaveAtFileSystem(Configuracao.Serialize(retorno_xml), System.IO.Path.Combine(this.configuracao.DiretorioExportacao.RetornoConsulta, String.Format("retCons-{0}.xml", identificador)), true);
            }
            catch (Exception)
            {

            }
            #endregion

            try
            {
                Types.NFSe.Documento documento = ProcessaRetornoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, retorno_xml);

                if (documento != null)
                {
                    // Temporary file named by the current second, used only to turn the decoded
                    // bytes into a string.
                    String caminho_arquivo = System.IO.Path.Combine(this.configuracao.DiretorioExportacao.DANFSe, "TMP_DANFSe" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + ".txt");

                    // DocXML arrives base64-encoded; a malformed value throws and is caught by the
                    // outer catch, giving null.
                    byte[] dadosXML = Convert.FromBase64String(documento.DocXML);

                    try
                    {

                        using (FileStream stream = new FileStream(caminho_arquivo, FileMode.Create))
                        {
                            stream.Write(dadosXML, 0, dadosXML.Length);
                            stream.Close();
                        }

                        // File.ReadAllText detects a byte order mark and otherwise reads as UTF-8,
                        // which turns the decoded bytes into the returned string.
                        return System.IO.File.ReadAllText(caminho_arquivo).ToString();
                    }
                    catch (Exception)
                    {

                    }
                    finally
                    {

                        // The finally block deletes the temporary file after the text has been
                        // read, on success or failure, so nothing stays in the DANFSe directory.
                        if (System.IO.File.Exists(caminho_arquivo))
                        {
                            System.IO.File.Delete(caminho_arquivo);
                        }
                    }


                }
            }
            catch (Exception)
            {

            }

            // Reached when there is no match or any step above failed.
            return null;
        }

        /// <summary>
        /// Devolve o XML enviado para a prefeitura
        /// </summary>
        /// <param name="pChaveRPS">Unidade, DifNumero, Serie, Num</param>
        public string PegarXmlEnvioPrefeituraPorChaveRPS(int pGrupo, int pEmpresa, int pFilial, string pChaveRPS)
        {
            // Looks up the note by the key string, with unit 1 passed as the fourth argument.
            DrateVio.Virtual.Types.NotaFiscalServico nf = new DrateVio.Virtual.BLL.NotaFiscalServico().Select(pGrupo, pEmpresa, pFilial, 1, pChaveRPS);
            // A number above zero is taken as proof the note was found; otherwise null is returned
            // without calling the web service.
            if (nf.Numero > 0)
            {
                // Uses the unit, differentiator, series and number from the stored note rather
                // than parsing the key string here.
                return PegarXmlEnvioPrefeitura(nf.Grupo, nf.Empresa, nf.Filial, nf.Unidade, nf.DiferenciadorNumero, nf.Serie, nf.Numero);
            }

            return null;
        }

        /// <summary>
        /// Devolve o XML enviado para a integradora
        /// </summary>
        public string PegarXmlEnvioIntegracao(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // Reads the XML saved for the integrator from the database instead of querying the web
            // service, and returns its outer XML.
            return DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.PegarXmlEnvio(this.conexao, pGrupo, pEmpresa, pFilial, pUnidade,
                                                                                            pDiferenciadorNumero, pSerie, pNumero).OuterXml;
        }

        #region -- Gerar arquivo Consulta Migrate

        /// <summary>
        /// Builds the request envelope with one data item holding the query document and its
        /// parameters; pNumeroInicial and pNumeroFinal bound the RPS number range.
        /// </summary>
        private WS.InvoiCy GerarArquivoConsulta(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade,
                                                  Int32 pNumeroInicial, Int32 pNumeroFinal, Int32 pSerie, 
                                                  bool pGerarXml = false, bool pGerarPDF = false)
        {
            #region --> Dados

            List<WS.InvoiCyRecepcaoDadosItem> dados = new List<WS.InvoiCyRecepcaoDadosItem>();

            #region --> Dados/Item

            BLL.Serie serieBo = new BLL.Serie();
            Types.Serie serieTy = new Types.Serie();

            // The request carries the series code (Sigla), not the numeric series id, so the
            // series must exist for this group and company.
            serieTy = serieBo.AddColumn(Types.Enums.Columns.Serie.Sigla).Select(pGrupo, pEmpresa, pSerie);

            String ConsultaArq = "<Consulta>";
            ConsultaArq += "<ModeloDocumento>NFSe</ModeloDocumento>";
            ConsultaArq += "<Versao>1.0</Versao>";
            // tpAmb is the integer value of the configured environment enum.
            ConsultaArq += "<tpAmb>" + ((int)this.configuracao.AmbienteEmissao).ToString() + "</tpAmb>";
            ConsultaArq += "<CnpjEmissor>" + this.configuracao.CNPJ_Emissor + "</CnpjEmissor>";
            ConsultaArq += "<NumeroInicial>" + pNumeroInicial.ToString() + "</NumeroInicial>";
            ConsultaArq += "<NumeroFinal>" + pNumeroFinal.ToString() + "</NumeroFinal>";
            ConsultaArq += "<Serie>" + serieTy.Sigla + "</Serie>";

            // Access key and emission dates are sent as empty elements, so the query is driven by
            // number range and series alone.
            ConsultaArq += "<ChaveAcesso/>";
            ConsultaArq += "<DataEmissaoInicial/>";
            ConsultaArq += "<DataEmissaoFinal/>";
            ConsultaArq += "</Consulta>";

            String Parametros = "<ParametrosConsulta>";
            Parametros += "<Situacao>S</Situacao>";
            // S asks for the complete XML in the reply and N leaves it out.
            Parametros += "<XMLCompleto>" + (pGerarXml ? "S" : "N") + "</XMLCompleto>";
            Parametros += "<XMLLink>" + (pGerarXml ? "N" : "N") + "</XMLLink>";
            // S makes the reply carry the PDF as base64 in DocPDF, which the PDF methods decode.
            Parametros += "<PDFBase64>" + (pGerarPDF ? "S" : "N") + "</PDFBase64>";
            Parametros += "<PDFLink>" + (pGerarPDF ? "N" : "N") + "</PDFLink>";
            Parametros += "<Eventos>N</Eventos>";
            Parametros += "</ParametrosConsulta>";

            WS.InvoiCyRecepcaoCabecalho cabecalho = new WS.InvoiCyRecepcaoCabecalho();
            // The partner key identifies the caller to the integrator.
            cabecalho.EmpPK = this.configuracao.ChaveParceiro_PK;

            // The check value is an MD5 hash of the Consulta text only, not of the parameters, so
            // any change to ConsultaArq must happen before this line.
            cabecalho.EmpCK = this.configuracao.GeraHashMD5(ConsultaArq);
            cabecalho.EmpCO = "";

            WS.InvoiCyRecepcaoDadosItem consulta = new WS.InvoiCyRecepcaoDadosItem();
            consulta.Documento = ConsultaArq;
            consulta.Parametros = Parametros;

            // Exactly one data item is sent per request.
            dados.Add(consulta);
            #endregion

            WS.InvoiCyRecepcaoInformacoes informacoes = new WS.InvoiCyRecepcaoInformacoes();
            informacoes.Texto = "";

            #endregion

            #region --> InvoiCy

            WS.InvoiCy invoicy = new WS.InvoiCy();
            invoicy.Cabecalho = cabecalho;
            invoicy.Informacoes = informacoes;
            // The envelope combines header, empty information text and the data item into the
            // object the web service serializes.
            invoicy.Dados = dados.ToArray();
            #endregion

            return invoicy;
        }

        #endregion

        #region -- Processar Retornos

        /// <summary>
        /// Walks every reply message but reads documents only from messages with code 100, and
        /// returns the first document whose number equals pNumero.
        /// </summary>
        private Types.NFSe.Documento ProcessaRetornoConsulta(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie, Int32 pNumero, WS.Invoicyretorno pRetorno)
        {
            // A reply without a message array makes this foreach throw, and the calling method's
            // catch handles it.
            foreach (WS.InvoiCyRetornoMensagemItem mensagem in pRetorno.Mensagem)
            {
                if (mensagem.Codigo == 100)
                {
                    foreach (WS.InvoiCyRetornoMensagemItemDocumentosItem documento in mensagem.Documentos)
                    {
                        Types.NFSe.RetornoMigrate retorno = new RetornoMigrate();
                        // Each returned document is an XML fragment, so it is wrapped in a
                        // RetornoMigrate root to give the deserializer one root element.
                        retorno = Configuracao.DeSerialize<Types.NFSe.RetornoMigrate>(String.Format("<RetornoMigrate>{0}</RetornoMigrate>", documento.Documento));

                        foreach (Types.NFSe.Documento doc in retorno.Documento)
                        {
                            // DocNumero is text; a non-numeric value makes Convert.ToInt32 throw,
                            // ending the search with an exception instead of skipping that entry.
                            if (pNumero == Convert.ToInt32(doc.DocNumero))
                            {
                                return doc;
                            }
                        }
                    }
                }
            }

            // Null tells the callers that no matching document was found.
            return null;
        }

        #endregion
    }
}
