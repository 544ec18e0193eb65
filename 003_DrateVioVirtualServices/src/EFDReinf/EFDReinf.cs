/*
 * Builds, signs, sends and reconciles EFD-Reinf event batches for lotes stored in the database,
 * and later queries the consolidated totals that follow an R-2099 event. ProcessaDeclaracaoReinf
 * runs ProcessaLoteReinf for each lote of a declaration. For each lote, its documents are mapped
 * to declaration events, each event becomes a serializable object built by its ProcessaR builder
 * and signed by AssinaEvento, and the batch goes through TransmiteReinf and then
 * ProcessaRetornoEnvioLoteEvento, which writes statuses, receipts and occurrences back inside a
 * transaction. A lote that carried an R-2099 is left waiting, and ConsultaRetornoFechamento,
 * called separately, acts only on lotes in that state and stores the returned totals. The instance
 * keeps its connection, a configuration loaded on first use and the first declaration it looks up,
 * so GetUrl and the return processing depend on ProcessaLoteReinf having set that declaration
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography.X509Certificates;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.Ixlanor;
using DrateVio.Virtual.Types.Dratevioi;
using DrateVio.Virtual.Util;
using System.Text.RegularExpressions;
using System.Text;

namespace DrateVio.Virtual.Services.EFDReinf
{
    /// <summary>
    /// One instance holds a single connection, and every BLL and DAL object created in its methods
    /// is handed that same connection. The transaction checks, commits and rollbacks in the methods
    /// below act on that connection, so all database writes of one call share its transaction
    /// state.
    /// </summary>
    public class EFDReinf : BaseObject
    {
#region Variáveis

        /// <summary>
        /// Connection passed to the constructor. It is used for logging, for every BLL and DAL
        /// object created here, and for the begin, commit and rollback calls in
        /// ConsultaRetornoFechamento and ProcessaRetornoEnvioLoteEvento.
        /// </summary>
        AvaConnection conexao;
        /// <summary>
        /// Declaration cached by ProcessaLoteReinf the first time it is found null. It is never
        /// reset, so later lotes processed by the same instance reuse it. GetUrl reads its
        /// TipoAmbiente and ProcessaRetornoEnvioLoteEvento uses its idReinfDeclaracao to match
        /// returned events, so both need it set before they run.
        /// </summary>
        Reinf_Declaracao reinf_Declaracao;
        /// <summary>
        /// Configuration created in the constructor but filled only by the first call that finds
        /// Carregado false, using that call's group and company. Later calls for another group or
        /// company keep the values loaded first. It supplies the certificate serial used for
        /// signing and for the web-service client certificates.
        /// </summary>
        Gnre.Configuracao configuracao;

        /// <summary>
        /// Private accessor used in place of the field. It does not load anything itself, so each
        /// entry point checks Carregado before the certificate serial is needed.
        /// </summary>
        Gnre.Configuracao Configuracao { get { return configuracao; } }

#endregion Variáveis

        /// <summary>
        /// Construtor padrão do serviço da EFD-Reinf
        /// </summary>
        public EFDReinf(AvaConnection pConexao)
        {
            // The constructor only stores the connection and creates an unloaded configuration. No
            // database or web-service access happens until a processing method runs.
            conexao = pConexao;
            configuracao = new Gnre.Configuracao(pConexao);
        }

        /// <summary>
        /// Processa o envio de um lote do REINF
        /// </summary>
        /// <param name="grupo">Grupo empresa</param>
        /// <param name="empresa">Empresa</param>
        /// <param name="uf">UF do lote</param>
        /// <param name="tipoDocumento">Tipo de documento, ver classes NotaFiscal, Conhecimento, etc</param>
        /// <param name="numeroLote">Numero do lote</param>
        /// <param name="codigoUsuario">Código do usuário</param>
        /// <returns>Retorna se ocorreu erro no processamento</returns>
        public RetornoWSDrateVio ProcessaLoteReinf(int grupo, int empresa, string uf, int tipoDocumento, long numeroLote, long codigoUsuario)
        {
            //Prepara o retorno
            RetornoWSDrateVio retorno = new RetornoWSDrateVio() { sucesso = true, grupo = grupo, empresa = empresa, numerolote = numeroLote, uf = uf };

            // The log line is written before the try block, so an exception thrown by logging
            // reaches the caller instead of becoming an error result.
            conexao.WriteLineLog(string.Format("ProcessaLoteReinf() {0}", numeroLote), TipoMensagemLog.CarregaXML);
            try
            {
                // Loaded with this lote's group and company only when nothing was loaded yet. An
                // instance reused for a lote of another company keeps the certificate serial of
                // the first one.
                if (!Configuracao.Carregado)
                {
                    Configuracao.Carregar(grupo, empresa);
                }

                //Lê os dados do lote a ser processado
                DocumentoEletronicoLote lote = new BLL.DocumentoEletronicoLote(conexao).Select(grupo, empresa, uf, tipoDocumento, numeroLote);
                // A record with NumeroLote 0 is treated as not found, the same as null. The
                // exception is caught below and turned into the error result that carries the lote
                // identifiers.
                if (lote == null || lote.NumeroLote == 0)
                {
                    throw new Exception(string.Format("Não foi possível localizar o lote Nr: {0} do Grupo: {1}, Empresa: {2}, UF: {3} e Tipo documento: {4}.", numeroLote, grupo, empresa, uf, tipoDocumento));
                }
                // Only lotes whose Situacao equals 1 are processed. For any other value the method
                // skips all work and returns the initial success result, so calling it again for a
                // lote that was already sent makes no request.
                if (lote.Situacao == 1)
                {
                    //Carrega os documentos vinculados ao lote para processamento
                    List<DocumentoEletronicoLote_Documento> documentos = new BLL.DocumentoEletronicoLote_Documento(conexao).SelectDocumentos(grupo, empresa, uf, tipoDocumento, numeroLote);
                    // An empty lote is an error rather than an empty batch, so the document list
                    // must hold at least one entry before any event is built.
                    if (documentos == null || documentos.Count == 0)
                    {
                        throw new Exception(string.Format("O lote: {0} não possui documentos vinculados para processamento.", numeroLote));
                    }

                    // The declaration is looked up only while the field is still null. With
                    // several lotes of one declaration, the first lookup serves them all. A lote
                    // with no linked declaration fails here only if it is the first one processed
                    // by this instance.
                    if (reinf_Declaracao == null)
                    {
                        reinf_Declaracao = ObtemDeclaracao(lote);
                        if (reinf_Declaracao == null)
                        {
                            throw new Exception(string.Format("Não foi possível encontrar uma declaração vinculada com o lote {0}.", numeroLote));
                        }
                    }

                    // Starts as Processado and is replaced by Processando_Aguardando_Resposta when
                    // an R-2099 is found, because that lote still needs ConsultaRetornoFechamento.
                    // The value is applied only when the service accepts the batch.
                    int situacaoFinalLote = (int)DocumentoEletronicoLoteSituacao.Processado; //Enviado
                    // Collects the signed events in document order, and that order becomes the
                    // order of the batch array.
                    List<EnvioLoteEventos.TArquivoeReinf> eventosProcessar = new List<EnvioLoteEventos.TArquivoeReinf>();
                    foreach (DocumentoEletronicoLote_Documento documento in documentos)
                    {
                        EnvioLoteEventos.TArquivoeReinf evento = null;

                        // The document's NumeroSequenciaDocumento is the key of its declaration
                        // event. A missing event aborts the whole lote before anything is sent.
                        Reinf_Declaracao_Evento eventoCarregado = ObtemEvento(documento);
                        if (eventoCarregado == null)
                        {
                            throw new Exception(string.Format("Não foi possível obter o evento relacionado ao documento: {0} do Lote: {1}, Grupo: {2}, Empresa: {3}, UF: {4} e Tipo Documento: {5}.", documento.NumeroSequenciaDocumento, lote.NumeroLote, lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento));
                        }

                        // Matching uses the exact TipoEvento text, for example "R-2010". A type
                        // not listed here, or written with other spacing or case, leaves evento
                        // null, and the document is left out of the batch. A builder that throws
                        // aborts the lote, and since nothing has been sent yet, no request reaches
                        // the web service.
                        switch (eventoCarregado.TipoEvento)
                        {
                            case "R-1000":
                                evento = ProcessaR1000(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-1070":
                                evento = ProcessaR1070(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2010":
                                evento = ProcessaR2010(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2020":
                                evento = ProcessaR2020(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2030":
                                evento = ProcessaR2030(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2040":
                                evento = ProcessaR2040(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2050":
                                evento = ProcessaR2050(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2060":
                                evento = ProcessaR2060(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2070":
                                evento = ProcessaR2070(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2098":
                                evento = ProcessaR2098(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-2099":
                                evento = ProcessaR2099(reinf_Declaracao, eventoCarregado);
                                // Setting this for any R-2099 in the batch makes the whole lote
                                // wait for the closing consultation, even when the batch also
                                // carries other events.
                                situacaoFinalLote = (int)DocumentoEletronicoLoteSituacao.Processando_Aguardando_Resposta;
                                break;
                            case "R-3010":
                                evento = ProcessaR3010(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-5001":
                                evento = ProcessaR5001(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-5011":
                                evento = ProcessaR5011(reinf_Declaracao, eventoCarregado);
                                break;
                            case "R-9000":
                                evento = ProcessaR9000(reinf_Declaracao, eventoCarregado);
                                break;
                        }

                        // Null happens only for types not listed above, because each listed
                        // builder either returns an event or throws.
                        if (evento != null)
                        {
                            eventosProcessar.Add(evento);
                        }
                    }

                    // The events are wrapped in the Reinf root sent to the reception service. When
                    // no document matched a listed type, the array is empty and it is still sent.
                    EnvioLoteEventos.Reinf reinf = new EnvioLoteEventos.Reinf();
                    reinf.loteEventos = new EnvioLoteEventos.ReinfLoteEventos();
                    reinf.loteEventos.evento = eventosProcessar.ToArray();
                    // TransmiteReinf also stamps DtEnvio and saves the lote. Any exception from
                    // the request or from processing its response lands in the catch below.
                    RetornoLoteEventos.Reinf retornoReinf = TransmiteReinf(reinf, lote);

                    // The response is processed in its own transaction, which is rolled back and
                    // rethrown on failure. A failure while saving the response therefore becomes
                    // an error result here, even though the batch was already sent.
                    ProcessaRetornoEnvioLoteEvento(retornoReinf, lote, situacaoFinalLote);
                }
            }
            catch (Exception e)
            {
                // The error result is rebuilt from the exception alone. The identifiers are copied
                // back so the caller can still tell which lote failed.
                retorno = new RetornoWSDrateVio(e);
                retorno.grupo = grupo;
                retorno.empresa = empresa;
                retorno.uf = uf;
                retorno.numerolote = numeroLote;
            }
            

            return retorno;
        }

        /// <summary>
        /// Processa o envio da declaração do REINF
        /// </summary>
        /// <param name="idDeclaracao">Código identificado do pacote da declaração</param>
        /// <param name="codigoUsuario">Código do usuário</param>
        /// <returns>Retorna se ocorreu erro no processamento</returns>
        public RetornoWSDrateVio ProcessaDeclaracaoReinf(long idDeclaracao, long codigoUsuario)
        {
            //Prepara um retorno, caso ocorra algum erro no processo do lote
            RetornoWSDrateVio retorno = new RetornoWSDrateVio() { sucesso = true };

            try
            {
                // The log call and the lote query are the only steps inside this try that can
                // throw to it, because ProcessaLoteReinf turns its own exceptions into results.
                conexao.WriteLineLog(string.Format("Carregando Lotes da Declaracao {0}", idDeclaracao), TipoMensagemLog.CarregaXML);
                List<DocumentoEletronicoLote> lotesProcessar = new BLL.DocumentoEletronicoLote(conexao).SelectByReinf(idDeclaracao);
                // When there are no lotes, the initial success result is returned unchanged.
                if (lotesProcessar != null && lotesProcessar.Count() > 0)
                {
                    foreach (DocumentoEletronicoLote lote in lotesProcessar)
                    {
                        conexao.WriteLineLog(string.Format("*** Inicio do Processamento do Lote {0} da Declaracao {1}", lote.NumeroLote, idDeclaracao), TipoMensagemLog.CarregaXML);
                        // A failed lot's result is kept, so a later lot's success does not hide it
                        // from the caller.
                        RetornoWSDrateVio retornoLote = ProcessaLoteReinf(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote, codigoUsuario);
                        // While all lotes succeed, each result replaces the previous one, so with
                        // lotes A and B both succeeding the caller gets B's result. Processing
                        // goes on with later lotes after a failure, but their results are no
                        // longer returned.
                        if (retorno.sucesso)
                            retorno = retornoLote;
                        conexao.WriteLineLog(string.Format("*** Fim do Processamento do Lote {0} da Declaracao {1}", lote.NumeroLote, idDeclaracao), TipoMensagemLog.CarregaXML);
                    }
                }
            }
            catch(Exception e)
            {
                retorno = new RetornoWSDrateVio(e);
            }

            return retorno;
        }

        /// <summary>
        /// Consulta o retorno do fechamento (R-2099) da declaração do REINF
        /// </summary>
        /// <param name="idDeclaracao">Código identificador da declaração</param>
        /// <param name="codigoUsuario">Código do usuário</param>
        public RetornoWSDrateVio ConsultaRetornoFechamento(long idDeclaracao, long codigoUsuario)
        {
            // Starts as success and stays so when there is no linked lote document, no lote, or a
            // lote that is not waiting for a response. In those cases nothing is queried or
            // changed.
            RetornoWSDrateVio retorno = new RetornoWSDrateVio() { sucesso = true };

            // These lookups run before the try block, so a missing R-2099 throws to the caller
            // instead of coming back as an error RetornoWSDrateVio.
            Reinf_Declaracao_Evento eventoEntrega = new BLL.Reinf.Reinf_Declaracao_Evento(conexao).SelectByTipoEvento(idDeclaracao, "R-2099");
            if (eventoEntrega == null)
            {
                throw new Exception(string.Format("Não foi possível localizar um evento do tipo R-2099 na declaração {0}.", idDeclaracao));
            }

            // The R-2099 record is needed here only for its id, which links every totalizer row
            // stored below.
            Reinf_Declaracao_Evento_R2099 r2099 = new BLL.Reinf.Reinf_Declaracao_Evento_R2099(conexao).SelectByEvento(eventoEntrega.idReinfDeclaracaoEvento);
            if (r2099 == null)
            {
                throw new Exception(string.Format("Não foi possível localizar um evento do tipo R-2099 vinculado ao evento {0}.", eventoEntrega.idReinfDeclaracaoEvento));
            }

            // A transaction is opened only if none is active. The commit and rollback below act on
            // whatever transaction is active, so one opened by the caller is also committed or
            // rolled back here.
            if (!conexao.InTransaction)
                conexao.BeginTransaction();

            try
            {
                //Identifica o lote do evento
                DocumentoEletronicoLote_Documento documento = new DAL.DocumentoEletronicoLote_Documento(conexao).SelectByReinfEvento2099(eventoEntrega.idReinfDeclaracaoEvento);
                // The lote document is found through the R-2099 event, and its key fields are then
                // used to load the lote itself.
                if (documento != null)
                {
                    DocumentoEletronicoLote lote = new DAL.DocumentoEletronicoLote(conexao).Select(documento.Grupo, documento.Empresa, documento.Uf, documento.TipoDocumento, documento.NumeroLote);

                    if (lote != null)
                    {
                        // Only a lote that ProcessaLoteReinf left in
                        // Processando_Aguardando_Resposta is consulted. After a consultation moves
                        // it to Erro or Processado, later calls return success without querying
                        // again.
                        if (lote.Situacao == (int)DocumentoEletronicoLoteSituacao.Processando_Aguardando_Resposta)
                        {
                            // Configuration is loaded here with the lote's group and company when
                            // this instance has not loaded it yet, because this method can run
                            // without a prior ProcessaLoteReinf.
                            if (!Configuracao.Carregado)
                            {
                                Configuracao.Carregar(lote.Grupo, lote.Empresa);
                            }

                            // The consultation client authenticates with the same certificate that
                            // signs the events, selected by the configured serial.
                            ConsultasReinf wsEFDReinf = new ConsultasReinf();
                            X509Certificate2 cert = Util.CertificadoDigital.GetCertificado(Configuracao.SerialCertificadoDigital);
                            wsEFDReinf.ClientCertificates.Add(cert);

                            //Obtem os parâmetros da url dos WebServices da EFD REINF
                            Estado_ParametroDocumentoEletronico paramEFDReinf = new DAL.Estado_ParametroDocumentoEletronico(conexao).Select("BRA", documento.Uf, 168, 78);
                            // The environment is taken from the stored R-2099 event here, whereas
                            // GetUrl takes it from the declaration. A value of 1 selects the
                            // production URL and any other value selects the homologation URL.
                            if (eventoEntrega.TipoAmbiente == 1)
                            {
                                wsEFDReinf.Url = paramEFDReinf.URLWebServiceDocumentoEletronicoProducao;
                            }
                            else
                            {
                                wsEFDReinf.Url = paramEFDReinf.URLWebServiceDocumentoEletronicoHomologacao;
                            }
                            // There is no fallback endpoint here, unlike in GetUrl. An empty URL
                            // throws inside the try, so the transaction is rolled back and an
                            // error result is returned.
                            if (String.IsNullOrEmpty(wsEFDReinf.Url))
                            {
                                throw new Exception(String.Format("Não foi possível obter a URL do serviço para o estado {0}, Tipo de Documento {1} e Tipo de Serviço {2}", documento.Uf, 168, 78));
                            }

                            // As in the event builders, the registration number is stripped of
                            // non-digits before taking the first 8, so "12.345.678/0001-99" gives
                            // "12345678". The receipt is trimmed because stored values may carry
                            // padding.
                            RetornoTotalizadorContribuinte.Reinf conRetornoReinf = ConvertNode<RetornoTotalizadorContribuinte.Reinf>(wsEFDReinf.ConsultaInformacoesConsolidadas(byte.Parse(eventoEntrega.Tpinsc), Regex.Replace(eventoEntrega.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8), eventoEntrega.nrReciboEvento.Trim()));

                            // The return code is parsed as an integer, so "0" and "000" both count
                            // as accepted. Non-numeric text throws and rolls back the transaction.
                            if (int.Parse(conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.cdRetorno) != 0)
                            {
                                // The lote's status code and description are set only when the
                                // consultation is rejected. On acceptance they keep the values
                                // stored when the batch was sent.
                                lote.CodigoStatusResposta = int.Parse(conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.cdRetorno);
                                lote.DescricaoStatusResposta = conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.descRetorno;

                                // Each occurrence is stored as a document occurrence and also
                                // overwrites the document's status. After the loop, the document
                                // carries the code and situation of the last occurrence.
                                foreach (RetornoTotalizadorContribuinte.TRegistroOcorrencias ocorrencia in conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.regOcorrs)
                                {
                                    DocumentoEletronicoLote_Documento_Ocorrencia documentoOcorrencia = new DocumentoEletronicoLote_Documento_Ocorrencia();
                                    documentoOcorrencia.CodigoRetorno = ocorrencia.codResp;
                                    documentoOcorrencia.DescricaoRetorno = ocorrencia.dscResp;
                                    documentoOcorrencia.DtInc = DateTime.Now;
                                    documentoOcorrencia.Grupo = lote.Grupo;
                                    documentoOcorrencia.Empresa = lote.Empresa;
                                    documentoOcorrencia.Uf = lote.Uf;
                                    documentoOcorrencia.TipoDocumento = lote.TipoDocumento;
                                    documentoOcorrencia.NumeroLote = lote.NumeroLote;
                                    documentoOcorrencia.SequenciaDocumento = documento.Sequencia;
                                    // The sequence is requested just before each insert, within
                                    // the same transaction, so each occurrence of the document
                                    // receives its own number.
                                    documentoOcorrencia.Sequencia = new DAL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).GeraSequencia(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote, documento.Sequencia);
                                    // Location and type are folded into one text field. For
                                    // example, location X and type 1 give "Local/Erro/Aviso: X;
                                    // Tipo: 1;".
                                    documentoOcorrencia.InformacoesAdicionais = "Local/Erro/Aviso: " + ocorrencia.localErroAviso + "; Tipo: " + ocorrencia.tpOcorr + ";";
                                    new BLL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).Insert(documentoOcorrencia);

                                    // The response code is reduced to its digits to look up a
                                    // configured return. For example, "AB0123" gives 123. A code
                                    // with no digits makes int.Parse throw, and when no row
                                    // matches, the document situation falls back to 2.
                                    DocumentoEletronicoRetorno documentoRetorno = new DAL.DocumentoEletronicoRetorno(conexao).Select(168, int.Parse(Regex.Replace(ocorrencia.codResp, "[^0-9]", "")));

                                    documento.CodigoStatusResposta = int.Parse(Regex.Replace(ocorrencia.codResp, "[^0-9]", ""));
                                    documento.DescricaoStatusResposta = ocorrencia.dscResp;
                                    documento.Situacao = documentoRetorno?.CodigoStatusDocumento ?? 2;
                                }
                                // Saved once after the loop, so only the state left by the last
                                // occurrence reaches the database.
                                new BLL.DocumentoEletronicoLote_Documento(conexao).Update(documento);

                                // A rejected consultation marks the lote Erro and the R-2099 event
                                // with situation 2. Both are saved after the if/else, together
                                // with the accepted case.
                                lote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro;  //Finalizado com erro

                                eventoEntrega.SituacaoEvento = 2;
                            }
                            else
                            {
                                // On acceptance the R-2099 event moves to situation 3 even when
                                // occurrences are present. The document, however, is marked 2 as
                                // soon as one occurrence exists.
                                eventoEntrega.SituacaoEvento = 3;

                                // Occurrences are optional on acceptance. When present, each is
                                // stored as in the rejection branch, but the document takes the
                                // overall return code and description instead of the occurrence's
                                // own values.
                                if (conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.regOcorrs != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.TRegistroOcorrencias ocorrencia in conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.regOcorrs)
                                    {
                                        DocumentoEletronicoLote_Documento_Ocorrencia documentoOcorrencia = new DocumentoEletronicoLote_Documento_Ocorrencia();
                                        documentoOcorrencia.CodigoRetorno = ocorrencia.codResp;
                                        documentoOcorrencia.DescricaoRetorno = ocorrencia.dscResp;
                                        documentoOcorrencia.DtInc = DateTime.Now;
                                        documentoOcorrencia.Empresa = documento.Empresa;
                                        documentoOcorrencia.Grupo = documento.Grupo;
                                        documentoOcorrencia.Uf = documento.Uf;
                                        documentoOcorrencia.TipoDocumento = documento.TipoDocumento;
                                        documentoOcorrencia.InformacoesAdicionais = "Local/Erro/Aviso: " + ocorrencia.localErroAviso + "; Tipo ocorrência: " + ocorrencia.tpOcorr;
                                        documentoOcorrencia.NumeroLote = documento.NumeroLote;
                                        documentoOcorrencia.SequenciaDocumento = documento.Sequencia;
                                        documentoOcorrencia.Sequencia = new DAL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).GeraSequencia(documento.Grupo, documento.Empresa, documento.Uf, documento.TipoDocumento, documento.NumeroLote, documento.Sequencia);
                                        new BLL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).Insert(documentoOcorrencia);

                                        // Here the overall code is stripped of non-digits before
                                        // parsing. An accepted "0" stays 0, so the document keeps
                                        // code 0 with situation 2.
                                        documento.CodigoStatusResposta = int.Parse(Regex.Replace(conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.cdRetorno, "[^0-9]", ""));
                                        documento.DescricaoStatusResposta = conRetornoReinf.evtTotalContrib.ideRecRetorno.ideStatus.descRetorno;
                                        documento.Situacao = 2;
                                    }
                                }

                                // Each totalizer group may be absent. Each entry that is present
                                // becomes a new row with a fresh id from GeraSequencia and is
                                // linked to the R-2099 record through
                                // idReinfDeclaracaoEventoR2099.
                                if (conRetornoReinf.evtTotalContrib.infoTotalContrib.RComl != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRComl rComl in conRetornoReinf.evtTotalContrib.infoTotalContrib.RComl)
                                    {
                                        Reinf_Declaracao_Evento_R2099_Sumario_Rcoml eventoRComl = new Reinf_Declaracao_Evento_R2099_Sumario_Rcoml();
                                        eventoRComl.crComl = rComl.CRComl;
                                        eventoRComl.DtInc = DateTime.Now;
                                        eventoRComl.idReinfDeclaracaoEventoR2099 = r2099.idReinfDeclaracaoEventoR2099;
                                        eventoRComl.idReinfDeclaracaoEventoR2099RComl = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rcoml(conexao).GeraSequencia();
                                        // Amounts arrive as text and are parsed with
                                        // decimal.Parse, which uses the current thread culture.
                                        // Any value it cannot parse throws and rolls back every
                                        // row stored in this consultation.
                                        eventoRComl.vlrcrComl = decimal.Parse(rComl.vlrCRComl);
                                        eventoRComl.vlrcrComlsusp = decimal.Parse(rComl.vlrCRComlSusp);
                                        new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rcoml(conexao).Insert(eventoRComl);
                                    }
                                }

                                // The RCPRB group follows the same pattern: a code plus the
                                // computed and suspended amounts, each parsed from text.
                                if (conRetornoReinf.evtTotalContrib.infoTotalContrib.RCPRB != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRCPRB rCPRB in conRetornoReinf.evtTotalContrib.infoTotalContrib.RCPRB)
                                    {
                                        Reinf_Declaracao_Evento_R2099_Sumario_Rcprb eventoRCPRB = new Reinf_Declaracao_Evento_R2099_Sumario_Rcprb();
                                        eventoRCPRB.crcprb = rCPRB.CRCPRB;
                                        eventoRCPRB.DtInc = DateTime.Now;
                                        eventoRCPRB.idReinfDeclaracaoEventoR2099 = r2099.idReinfDeclaracaoEventoR2099;
                                        eventoRCPRB.idReinfDeclaracaoEventoR2099RCprb = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rcprb(conexao).GeraSequencia();
                                        eventoRCPRB.vlrcrcprb = decimal.Parse(rCPRB.vlrCRCPRB);
                                        eventoRCPRB.vlrcrcprbsusp = decimal.Parse(rCPRB.vlrCRCPRBSusp);
                                        new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rcprb(conexao).Insert(eventoRCPRB);
                                    }
                                }

                                // RPrest rows are keyed by the taker's registration type and
                                // number and carry five parsed amounts. A missing amount makes
                                // decimal.Parse throw.
                                if (conRetornoReinf.evtTotalContrib.infoTotalContrib.RPrest != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRPrest rPrest in conRetornoReinf.evtTotalContrib.infoTotalContrib.RPrest)
                                    {
                                        Reinf_Declaracao_Evento_R2099_Sumario_Rprest eventoRPrest = new Reinf_Declaracao_Evento_R2099_Sumario_Rprest();
                                        eventoRPrest.DtInc = DateTime.Now;
                                        eventoRPrest.idReinfDeclaracaoEventoR2099 = r2099.idReinfDeclaracaoEventoR2099;
                                        eventoRPrest.idReinfDeclaracaoEventoR2099RPrest = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rprest(conexao).GeraSequencia();
                                        eventoRPrest.nrinscTomador = rPrest.nrInscTomador;
                                        eventoRPrest.TpinscTomador = rPrest.tpInscTomador;
                                        eventoRPrest.vlrTotalBaseret = decimal.Parse(rPrest.vlrTotalBaseRet);
                                        eventoRPrest.vlrTotalnretadic = decimal.Parse(rPrest.vlrTotalNRetAdic);
                                        eventoRPrest.vlrTotalNRetPrinc = decimal.Parse(rPrest.vlrTotalNRetPrinc);
                                        eventoRPrest.vlrTotalretadic = decimal.Parse(rPrest.vlrTotalRetAdic);
                                        eventoRPrest.vlrTotalRetPrinc = decimal.Parse(rPrest.vlrTotalRetPrinc);
                                        new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rprest(conexao).Insert(eventoRPrest);
                                    }
                                }

                                // RRecRepAD rows are keyed by cnpjAssocDesp and carry three parsed
                                // amounts, each stored under the same R-2099 id.
                                if (conRetornoReinf.evtTotalContrib.infoTotalContrib.RRecRepAD != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRRecRepAD rRecRepAD in conRetornoReinf.evtTotalContrib.infoTotalContrib.RRecRepAD)
                                    {
                                        Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad eventoRRecRepAD = new Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad();
                                        eventoRRecRepAD.CnpjAssocDesp = rRecRepAD.cnpjAssocDesp;
                                        eventoRRecRepAD.crRecrepad = rRecRepAD.CRRecRepAD;
                                        eventoRRecRepAD.DtInc = DateTime.Now;
                                        eventoRRecRepAD.idReinfDeclaracaoEventoR2099 = r2099.idReinfDeclaracaoEventoR2099;
                                        eventoRRecRepAD.idReinfDeclaracaoEventoR2099RRecRepAD = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad(conexao).GeraSequencia();
                                        eventoRRecRepAD.vlrcrRecrepad = decimal.Parse(rRecRepAD.vlrCRRecRepAD);
                                        eventoRRecRepAD.vlrcrRecrepadsusp = decimal.Parse(rRecRepAD.vlrCRRecRepADSusp);
                                        eventoRRecRepAD.vlrTotalrep = decimal.Parse(rRecRepAD.vlrTotalRep);
                                        new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad(conexao).Insert(eventoRRecRepAD);
                                    }
                                }

                                // RTom has a second level. Each parent row gets its id before the
                                // insert, so that id can be written into every infoCRTom child row
                                // that follows.
                                if (conRetornoReinf.evtTotalContrib.infoTotalContrib.RTom != null)
                                {
                                    foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRTom rTom in conRetornoReinf.evtTotalContrib.infoTotalContrib.RTom)
                                    {
                                        Reinf_Declaracao_Evento_R2099_Sumario_Rtom eventoRTom = new Reinf_Declaracao_Evento_R2099_Sumario_Rtom();
                                        eventoRTom.CnpjPrestador = rTom.cnpjPrestador;
                                        eventoRTom.DtInc = DateTime.Now;
                                        eventoRTom.idReinfDeclaracaoEventoR2099 = r2099.idReinfDeclaracaoEventoR2099;
                                        eventoRTom.idReinfDeclaracaoEventoR2099RTom = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rtom(conexao).GeraSequencia();
                                        eventoRTom.vlrTotalBaseret = decimal.Parse(rTom.vlrTotalBaseRet);
                                        new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rtom(conexao).Insert(eventoRTom);

                                        if (rTom.infoCRTom != null)
                                        {
                                            foreach (RetornoTotalizadorContribuinte.ReinfEvtTotalContribInfoTotalContribRTomInfoCRTom infoRTom in rTom.infoCRTom)
                                            {
                                                Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info eventoInfoRTom = new Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info();
                                                eventoInfoRTom.CRTom = infoRTom.CRTom;
                                                eventoInfoRTom.DtInc = DateTime.Now;
                                                // Each child row points at its parent through the id
                                                // assigned to eventoRTom just above, not through the
                                                // R-2099 id.
                                                eventoInfoRTom.idReinfDeclaracaoEventoR2099RTom = eventoRTom.idReinfDeclaracaoEventoR2099RTom;
                                                eventoInfoRTom.idReinfDeclaracaoEventoR2099RTomInfo = new DAL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info(conexao).GeraSequencia();
                                                eventoInfoRTom.vlrCRTom = decimal.Parse(infoRTom.VlrCRTom);
                                                eventoInfoRTom.vlrCRTomsusp = decimal.Parse(infoRTom.VlrCRTomSusp);
                                                new BLL.Reinf.Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info(conexao).Insert(eventoInfoRTom);
                                            }
                                        }
                                    }
                                }

                                //Quando a situação do documento não é 2 = "Com Erro"
                                if (documento.Situacao != 2)
                                    documento.Situacao = 3; // Processamento finalizado com sucesso.

                                // In the acceptance branch the document is saved here, after the
                                // totals. The rejection branch saves it inside its own block.
                                new BLL.DocumentoEletronicoLote_Documento(conexao).Update(documento);

                                // The lote is marked Processado only when the consultation is
                                // accepted and every total has been stored without error.
                                lote.Situacao = (int)DocumentoEletronicoLoteSituacao.Processado; // Processamento finalizado com sucesso.
                            }
                            // The lote and the R-2099 event are saved for both outcomes, inside
                            // the same transaction as the occurrences and totals.
                            new DAL.DocumentoEletronicoLote(conexao).Update(lote);
                            new BLL.Reinf.Reinf_Declaracao_Evento(conexao).Update(eventoEntrega);
                        }
                    }
                }

                // This point is also reached when nothing was consulted. In that case it commits
                // the transaction opened above, which holds no writes from this method.
                if (conexao.InTransaction)
                    conexao.CommitTransaction();
            }
            catch (Exception e)
            {
                // Any failure inside the try, including request and parse errors, becomes an error
                // result. Only the lookups placed before the try throw to the caller.
                retorno = new RetornoWSDrateVio(e);

                if (conexao.InTransaction)
                    conexao.RollbackTransaction();
            }

            return retorno;
        }

        /// <summary>
        /// Retorna o evento do REINF relacinado ao documento do lote
        /// </summary>
        /// <param name="documento">Documento relacionado ao lote</param>
        private Reinf_Declaracao_Evento ObtemEvento(DocumentoEletronicoLote_Documento documento)
        {
            // A null sequence becomes 0 through GetValueOrDefault, so a document without one looks
            // up event 0. ProcessaLoteReinf treats a null result as fatal for the lote.
            return new BLL.Reinf.Reinf_Declaracao_Evento(conexao).Select(documento.NumeroSequenciaDocumento.GetValueOrDefault());
        }

        /// <summary>
        /// Retorna a declaração do REINF relacinado ao documento do lote
        /// </summary>
        /// <param name="lote">Lote relacionado ao documento</param>
        private Reinf_Declaracao ObtemDeclaracao(DocumentoEletronicoLote lote)
        {
            // The declaration is found from the lote's full key: group, company, UF, document type
            // and lote number.
            return new BLL.Reinf.Reinf_Declaracao(conexao).SelectByLote(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote);
        }

        /// <summary>
        /// Tranmite o lote do REINF
        /// </summary>
        /// <param name="reinf">lote a ser transmitido</param>
        /// <param name="lote">Lote do documento eletrônico relacionado à transmissão</param>
        private RetornoLoteEventos.Reinf TransmiteReinf(EnvioLoteEventos.Reinf reinf, DocumentoEletronicoLote lote)
        {
            conexao.WriteLineLog("TransmiteReinf()", TipoMensagemLog.CarregaXML);
            // The batch is serialized with XmlSerializer into an in-memory UTF-8 stream and loaded
            // back as an XmlDocument, because the reception call receives the document's root
            // element rather than the object.
            XmlSerializer x = new XmlSerializer(typeof(EnvioLoteEventos.Reinf));

            MemoryStream memoryStream = new MemoryStream();
            StreamWriter xmlWriter = new StreamWriter(memoryStream, Encoding.UTF8);
            

            XmlDocument doc = new XmlDocument();

            x.Serialize(xmlWriter, reinf);
            // The stream is rewound before reading. Without this the reader would start at the
            // end, and LoadXml would receive an empty string and throw.
            memoryStream.Seek(0, SeekOrigin.Begin);
            StreamReader sr = new StreamReader(memoryStream, Encoding.UTF8);
            // The batch root itself is not signed here. Each event inside it was already signed by
            // AssinaEvento when it was built.
            doc.LoadXml(sr.ReadToEnd());

            // The certificate is selected by the configured serial, which ProcessaLoteReinf has
            // loaded before calling this method.
            X509Certificate2 cert = CertificadoDigital.GetCertificado(Configuracao.SerialCertificadoDigital);
            RecepcaoLoteReinf wsEFDReinf = new RecepcaoLoteReinf();
            wsEFDReinf.ClientCertificates.Add(cert);

            // GetUrl reads reinf_Declaracao, so this method must run after ProcessaLoteReinf has
            // set it.
            wsEFDReinf.Url = GetUrl(lote.Uf);
            // DtEnvio is set before the request but saved only after the request returns. A failed
            // request therefore leaves the stored lote without the new send time.
            lote.DtEnvio = DateTime.Now;
            XmlNode node = wsEFDReinf.ReceberLoteEventos(doc.DocumentElement);

            // This save happens before ProcessaRetornoEnvioLoteEvento opens its transaction.
            // Unless a transaction was already active, the send time stays stored even if
            // processing the response rolls back.
            new BLL.DocumentoEletronicoLote(conexao).Update(lote);

            // The response node is turned into RetornoLoteEventos.Reinf by writing its XML out and
            // deserializing it again.
            return ConvertNode<RetornoLoteEventos.Reinf>(node);
        }

        /// <summary>
        /// Processa o retorno do envio do lote
        /// </summary>
        /// <param name="retornoReinf">Retorno da recepção do lote</param>
        /// <param name="lote">Lote enviado</param>
        /// <param name="situacaoFinalLote">Situação final do lote, por padrão Enviado ou Sucesso</param>
        private void ProcessaRetornoEnvioLoteEvento(RetornoLoteEventos.Reinf retornoReinf, DocumentoEletronicoLote lote, int situacaoFinalLote = (int)DocumentoEletronicoLoteSituacao.Processado)
        {
            // The default for situacaoFinalLote is Processado. ProcessaLoteReinf passes
            // Processando_Aguardando_Resposta instead when the batch carried an R-2099.
            conexao.WriteLineLog("ProcessaRetornoEnvioLoteEvento()", TipoMensagemLog.CarregaXML);

            // A transaction is opened only if none is active. All occurrence, document, event and
            // lote writes below commit or roll back together.
            if (!conexao.InTransaction)
                conexao.BeginTransaction();

            try
            {
                // The status code and description are stored for both outcomes. cdStatus must be
                // numeric, otherwise int.Parse throws and the transaction is rolled back.
                lote.CodigoStatusResposta = int.Parse(retornoReinf.retornoLoteEventos.status.cdStatus);
                lote.DescricaoStatusResposta = retornoReinf.retornoLoteEventos.status.descRetorno;

                // The outcome is decided on the raw text. Only exactly "0" takes the acceptance
                // branch.
                if (retornoReinf.retornoLoteEventos.status.cdStatus != "0")
                {
                    lote.CodigoStatusResposta = int.Parse(retornoReinf.retornoLoteEventos.status.cdStatus);
                    lote.DescricaoStatusResposta = retornoReinf.retornoLoteEventos.status.descRetorno;

                    // Batch-level occurrences are stored against the lote rather than a document,
                    // each with a sequence from the lote-level GeraSequencia.
                    foreach (RetornoLoteEventos.TRegistroOcorrenciasOcorrencias ocorrencias in retornoReinf.retornoLoteEventos.status.dadosRegistroOcorrenciaLote)
                    {
                        DocumentoEletronicoLote_Ocorrencia loteOcorrencia = new DocumentoEletronicoLote_Ocorrencia();
                        loteOcorrencia.CodigoRetorno = ocorrencias.codigo;
                        loteOcorrencia.DescricaoRetorno = ocorrencias.descricao;
                        loteOcorrencia.DtInc = DateTime.Now;
                        loteOcorrencia.Empresa = lote.Empresa;
                        loteOcorrencia.Grupo = lote.Grupo;
                        loteOcorrencia.Uf = lote.Uf;
                        loteOcorrencia.TipoDocumento = lote.TipoDocumento;
                        loteOcorrencia.NumeroLote = lote.NumeroLote;
                        loteOcorrencia.InformacoesAdicionais = "Local/Erro/Aviso: " + ocorrencias.localizacaoErroAviso + "; Tipo: " + ocorrencias.tipo + ";";
                        loteOcorrencia.Sequencia = new DAL.DocumentoEletronicoLote_Ocorrencia(conexao).GeraSequencia(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote);
                        new BLL.DocumentoEletronicoLote_Ocorrencia(conexao).Insert(loteOcorrencia);
                    }

                    // A rejected batch marks only the lote as Erro. Documents and events keep
                    // their previous states, and situacaoFinalLote is not used.
                    lote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro; // Processamento finalizado com erro.
                }
                else
                {
                    // Each returned event carries its own XML, which is deserialized into the
                    // event-return type to read its status, occurrences and receipt.
                    foreach (RetornoLoteEventos.TArquivoReinf tArquivo in retornoReinf.retornoLoteEventos.retornoEventos.evento)
                    {
                        RetornoTotalizadorEvento.Reinf retornoEvento = Util.Xml.Deserialize<RetornoTotalizadorEvento.Reinf>(tArquivo.Any.OuterXml);
                        // The returned idEv is matched within the cached declaration. An event or
                        // document that cannot be matched is skipped without error.
                        Reinf_Declaracao_Evento documentoEvento = new BLL.Reinf.Reinf_Declaracao_Evento(conexao).SelectByIdEvento(reinf_Declaracao.idReinfDeclaracao, retornoEvento.evtTotal.infoRecEv.idEv);

                        if (documentoEvento != null)
                        {
                            DocumentoEletronicoLote_Documento documento = new BLL.DocumentoEletronicoLote_Documento(conexao).SelectByReinfEvento(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote, documentoEvento.idReinfDeclaracaoEvento);
                            if (documento != null)
                            {
                                // The status fields are cleared first, so an event with no
                                // occurrences ends with a null code and is then recorded as
                                // success below.
                                documento.CodigoStatusResposta = null;
                                documento.DescricaoStatusResposta = null;

                                if (retornoEvento.evtTotal.ideRecRetorno.ideStatus.regOcorrs != null)
                                {
                                    foreach (RetornoTotalizadorEvento.TRegistroOcorrencias tRegistroOcorrencias in retornoEvento.evtTotal.ideRecRetorno.ideStatus.regOcorrs)
                                    {
                                        DocumentoEletronicoLote_Documento_Ocorrencia documentoOcorrencia = new DocumentoEletronicoLote_Documento_Ocorrencia();
                                        documentoOcorrencia.CodigoRetorno = tRegistroOcorrencias.codResp;
                                        documentoOcorrencia.DescricaoRetorno = tRegistroOcorrencias.dscResp;
                                        documentoOcorrencia.DtInc = DateTime.Now;
                                        documentoOcorrencia.Grupo = lote.Grupo;
                                        documentoOcorrencia.Empresa = lote.Empresa;
                                        documentoOcorrencia.Uf = lote.Uf;
                                        documentoOcorrencia.TipoDocumento = lote.TipoDocumento;
                                        documentoOcorrencia.NumeroLote = lote.NumeroLote;
                                        documentoOcorrencia.SequenciaDocumento = documento.Sequencia;
                                        documentoOcorrencia.InformacoesAdicionais = "Local/Erro/Aviso: " + tRegistroOcorrencias.localErroAviso + "; Tipo: " + tRegistroOcorrencias.tpOcorr + ";";
                                        documentoOcorrencia.Sequencia = new DAL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).GeraSequencia(lote.Grupo, lote.Empresa, lote.Uf, lote.TipoDocumento, lote.NumeroLote, documento.Sequencia);
                                        new BLL.DocumentoEletronicoLote_Documento_Ocorrencia(conexao).Insert(documentoOcorrencia);

                                        // As in ConsultaRetornoFechamento, the digits of the
                                        // response code select a configured return, and a missing
                                        // row gives situation 2. With several occurrences, the
                                        // last one decides the document's code and situation.
                                        DocumentoEletronicoRetorno documentoRetorno = new DAL.DocumentoEletronicoRetorno(conexao).Select(168, int.Parse(Regex.Replace(tRegistroOcorrencias.codResp, "[^0-9]", "")));

                                        documento.CodigoStatusResposta = int.Parse(Regex.Replace(tRegistroOcorrencias.codResp, "[^0-9]", ""));
                                        // The code comes from the occurrence, but the description
                                        // comes from the event's overall status.
                                        documento.DescricaoStatusResposta = retornoEvento.evtTotal.ideRecRetorno.ideStatus.descRetorno;
                                        documento.Situacao = documentoRetorno?.CodigoStatusDocumento ?? 2;
                                    }
                                }

                                //Quando a situação do documento não é 2 = "Com Erro"
                                if (documento.Situacao != 2)
                                    documento.Situacao = 3; // Processamento finalizado com sucesso.

                                // Worked case: with no occurrences the code is null, so the
                                // document gets 100 and "Sucesso", and the event gets situation 1
                                // for R-2099 or 3 otherwise. With one occurrence coded "AB0123",
                                // the code stays 123 and the event gets situation 2.
                                if (documento.CodigoStatusResposta == null || documento.CodigoStatusResposta == 0)
                                {
                                    documento.CodigoStatusResposta = 100;
                                    documento.DescricaoStatusResposta = "Sucesso";

                                    // R-2099 gets situation 1 instead of 3 because its outcome is
                                    // settled later by ConsultaRetornoFechamento, which sets 3 or
                                    // 2.
                                    if (documentoEvento.TipoEvento == "R-2099")
                                    {
                                        documentoEvento.SituacaoEvento = 1;
                                    }
                                    else
                                    {
                                        documentoEvento.SituacaoEvento = 3;
                                    }
                                }
                                else
                                {
                                    documentoEvento.SituacaoEvento = 2;
                                }

                                // R-2099 stores the delivery protocol as its receipt, and other
                                // events store the base-file receipt. The null-conditional reads
                                // store null when a level is missing. The stored R-2099 value is
                                // what ConsultaRetornoFechamento later sends as the receipt.
                                if (documentoEvento.TipoEvento == "R-2099")
                                    documentoEvento.nrReciboEvento = retornoEvento?.evtTotal?.infoRecEv?.nrProtEntr;
                                else
                                    documentoEvento.nrReciboEvento = retornoEvento?.evtTotal?.infoTotal?.nrRecArqBase;

                                new BLL.DocumentoEletronicoLote_Documento(conexao).Update(documento);
                                new BLL.Reinf.Reinf_Declaracao_Evento(conexao).Update(documentoEvento);
                            }
                        }
                    }

                    // The final lote state is applied whether or not individual documents were
                    // rejected: Processado, or Processando_Aguardando_Resposta when an R-2099 was
                    // sent.
                    lote.Situacao = situacaoFinalLote;
                }

                // The response time is stamped for both outcomes and saved with the lote in the
                // same transaction.
                lote.DtResposta = DateTime.Now;

                new BLL.DocumentoEletronicoLote(conexao).Update(lote);

                if (conexao.InTransaction)
                    conexao.CommitTransaction();
            }
            catch
            {
                // The transaction is rolled back and the exception rethrown, so ProcessaLoteReinf
                // turns it into an error result. The earlier DtEnvio save is undone only if it ran
                // inside a transaction that was already active.
                if (conexao.InTransaction)
                    conexao.RollbackTransaction();

                throw;
            }
        }

        /// <summary>
        /// Retorna a url do serviço do REINF
        /// </summary>
        /// <param name="uf">UF do web service</param>
        private string GetUrl(string uf)
        {
            // Reception endpoints for the UF come from the parameter table with fixed codes. A
            // missing row is tolerated by the null-conditional reads below.
            Estado_ParametroDocumentoEletronico parametroDocumentoEletronico = new DAL.Estado_ParametroDocumentoEletronico(conexao).Select("BRA", uf, 168, 63);

            string retorno = "";
            // The environment is taken from the cached declaration. A value of 1 selects
            // production and any other value selects homologation.
            if (reinf_Declaracao.TipoAmbiente == 1)
            {
                retorno = parametroDocumentoEletronico?.URLWebServiceDocumentoEletronicoProducao;
            }
            else
            {
                retorno = parametroDocumentoEletronico?.URLWebServiceDocumentoEletronicoHomologacao;
            }

            // When the chosen URL is null or empty, the method returns the endpoint written in the
            // next line instead of failing. A UF without configuration still sends its batch
            // there.
            if (String.IsNullOrEmpty(retorno))
            {
                return "https://preprodefdreinf.receita.fazenda.gov.br/WsREINF/RecepcaoLoteReinf.svc";
            }

            return retorno;
        }

        /// <summary>
        /// Processa o Evento R-1000
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR1000(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Obtendo as informações do evento R1000 do evento
            Reinf_Declaracao_Evento_R1000 r1000 = new BLL.Reinf.Reinf_Declaracao_Evento_R1000(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            // Each builder first loads its event-specific record. A missing record throws and
            // aborts the lote.
            if (r1000 == null)
            {
                throw new Exception(string.Format("Não há um evento R-1000 relacionado com o evento {0}.", evento.idReinfDeclaracaoEvento));
            }

            // Software-house data is read through Aboutjetclass with key 1 and copied into the
            // softHouse group of both the inclusion and the alteration shapes.
            var aboutDrateVioShReinf = new BLL.Aboutjetclass(conexao).Select(1);
            if (aboutDrateVioShReinf == null)
            {
                throw new Exception("Não foi possível obter os dados da software house.");
            }

            EvtInfoContribuinte.Reinf inclusaoReinf = new EvtInfoContribuinte.Reinf();
            inclusaoReinf.evtInfoContri = new EvtInfoContribuinte.ReinfEvtInfoContri();
            // The event id is also the attribute name AssinaEvento is given for signing, and the
            // returned TArquivoeReinf repeats it as the batch entry id.
            inclusaoReinf.evtInfoContri.id = evento.idEvento;
            inclusaoReinf.evtInfoContri.ideEvento = new EvtInfoContribuinte.ReinfEvtInfoContriIdeEvento();
            inclusaoReinf.evtInfoContri.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            inclusaoReinf.evtInfoContri.ideEvento.procEmi = uint.Parse(evento.procEmi);
            inclusaoReinf.evtInfoContri.ideEvento.verProc = evento.verproc.Trim();


            inclusaoReinf.evtInfoContri.ideContri = new EvtInfoContribuinte.ReinfEvtInfoContriIdeContri();
            inclusaoReinf.evtInfoContri.ideContri.tpInsc = byte.Parse(evento.Tpinsc);
            // Only the digits are kept and the first 8 are taken. For example,
            // "98.765.432/0001-10" gives "98765432". A value with fewer than 8 digits makes
            // Substring throw.
            inclusaoReinf.evtInfoContri.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);


            inclusaoReinf.evtInfoContri.infoContri = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContri();

            // Operacao selects one of three shapes for infoContri.Item: "I" inclusion, "A"
            // alteration, "E" exclusion. Any other value leaves Item null, and the event is still
            // signed and sent.
            if (r1000.Operacao == "I")     // Inclusão
            {
                EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusao inclusao = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusao();
                inclusao.idePeriodo = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoIdePeriodo();
                inclusao.idePeriodo.iniValid = r1000.perinivalid.Trim();
                // fimValid is set only when a value is present, so an open-ended validity leaves
                // it unset.
                if (!string.IsNullOrEmpty(r1000.perFimvalid))
                {
                    inclusao.idePeriodo.fimValid = r1000.perFimvalid.Trim();
                }
                inclusao.infoCadastro = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastro();
                inclusao.infoCadastro.classTrib = r1000.ClassificacaoTributaria.Trim();
                inclusao.infoCadastro.indEscrituracao = uint.Parse(r1000.indEscrituracao);
                inclusao.infoCadastro.indDesoneracao = uint.Parse(r1000.indDesoneracao);
                inclusao.infoCadastro.indAcordoIsenMulta = uint.Parse(r1000.indAcordoIsenMulta);
                // indSitPJ is sent only for tpInsc 1. The Specified flag is what makes
                // XmlSerializer write the element, so setting the value alone would not emit it.
                if (inclusaoReinf.evtInfoContri.ideContri.tpInsc == 1)
                {
                    inclusao.infoCadastro.indSitPJ = (uint)r1000.Situacaopj;
                    inclusao.infoCadastro.indSitPJSpecified = true;
                }


                inclusao.infoCadastro.contato = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastroContato();
                // These contact fields are trimmed directly, so a null name, CPF, fixed phone or
                // e-mail throws NullReferenceException. Only the mobile phone may be null.
                inclusao.infoCadastro.contato.nmCtt = r1000.Nomectt.Trim();
                inclusao.infoCadastro.contato.cpfCtt = r1000.Cpfctt.Trim();
                inclusao.infoCadastro.contato.foneFixo = r1000.FoneFixoctt.Trim();
                inclusao.infoCadastro.contato.foneCel = r1000.Fonecelctt?.Trim();
                inclusao.infoCadastro.contato.email = r1000.Emailctt.Trim();


                // The softHouse array holds exactly one entry, built from the software-house
                // record loaded above.
                List<EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse> Listasofthouse = new List<EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse>();
                EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse softhouse = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse();
                softhouse.cnpjSoftHouse = Regex.Replace(aboutDrateVioShReinf.CnpjSoftwareHouseReinf.Trim(), "[^0-9]", "");
                softhouse.nmRazao = aboutDrateVioShReinf.RazaoSocialShReinf.Trim();
                softhouse.nmCont = aboutDrateVioShReinf.NomeContatoShReinf.Trim();
                softhouse.telefone = aboutDrateVioShReinf.TelefoneContatoShReinf.Trim();
                softhouse.email = aboutDrateVioShReinf.EmailContatoShReinf.Trim();
                Listasofthouse.Add(softhouse);
                inclusao.infoCadastro.softHouse = Listasofthouse.ToArray();



                inclusaoReinf.evtInfoContri.infoContri.Item = inclusao;
            }

            if (r1000.Operacao == "A")   //Alteração
            {
                EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracao alterar = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracao();
                alterar.idePeriodo = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoIdePeriodo();
                alterar.idePeriodo.iniValid = r1000.perinivalid.Trim();
                // The alteration branch reads with null-conditionals, so missing text fields stay
                // null instead of throwing. The indicator parses still throw ArgumentNullException
                // when their source is null.
                if (!string.IsNullOrEmpty(r1000?.perFimvalid?.Trim()))
                {
                    alterar.idePeriodo.fimValid = r1000.perFimvalid.Trim();
                }
                alterar.infoCadastro = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastro();
                alterar.infoCadastro.classTrib = r1000?.ClassificacaoTributaria?.Trim();
                alterar.infoCadastro.indEscrituracao = uint.Parse(r1000?.indEscrituracao?.Trim());
                alterar.infoCadastro.indDesoneracao = uint.Parse(r1000?.indDesoneracao?.Trim());
                alterar.infoCadastro.indAcordoIsenMulta = uint.Parse(r1000?.indAcordoIsenMulta?.Trim());
                if (inclusaoReinf.evtInfoContri.ideContri.tpInsc == 1)
                {
                    alterar.infoCadastro.indSitPJ = (uint)r1000.Situacaopj;
                    alterar.infoCadastro.indSitPJSpecified = true;
                }


                alterar.infoCadastro.contato = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroContato();
                alterar.infoCadastro.contato.nmCtt = r1000?.Nomectt?.Trim();
                alterar.infoCadastro.contato.cpfCtt = r1000?.Cpfctt?.Trim();
                alterar.infoCadastro.contato.foneFixo = r1000?.FoneFixoctt?.Trim();
                alterar.infoCadastro.contato.foneCel = r1000?.Fonecelctt?.Trim();
                alterar.infoCadastro.contato.email = r1000?.Emailctt?.Trim();

                List<EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse> ListaSofthouse = new List<EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse>();
                EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse softhouse = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse();
                // As for inclusion, the software house CNPJ is reduced to digits only.
                softhouse.cnpjSoftHouse = Regex.Replace(aboutDrateVioShReinf.CnpjSoftwareHouseReinf.Trim(), "[^0-9]", "");
                softhouse.nmRazao = aboutDrateVioShReinf?.RazaoSocialShReinf?.Trim();
                softhouse.nmCont = aboutDrateVioShReinf?.NomeContatoShReinf?.Trim();
                softhouse.telefone = aboutDrateVioShReinf?.TelefoneContatoShReinf?.Trim();
                softhouse.email = aboutDrateVioShReinf?.EmailContatoShReinf?.Trim();
                ListaSofthouse.Add(softhouse);
                alterar.infoCadastro.softHouse = ListaSofthouse.ToArray();

                // novaValidade is filled with the same start and end periods already placed in
                // idePeriodo.
                alterar.novaValidade = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriAlteracaoNovaValidade();
                alterar.novaValidade.iniValid = r1000?.perinivalid?.Trim();
                if (!string.IsNullOrEmpty(r1000?.perFimvalid?.Trim()))
                {
                    alterar.novaValidade.fimValid = r1000.perFimvalid.Trim();
                }

                inclusaoReinf.evtInfoContri.infoContri.Item = alterar;
            }

            // The exclusion shape carries only the validity period, with its end set only when
            // present.
            if (r1000.Operacao == "E")  //Exclusão 
            {
                EvtInfoContribuinte.ReinfEvtInfoContriInfoContriExclusao exclusao = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriExclusao();

                exclusao.idePeriodo = new EvtInfoContribuinte.ReinfEvtInfoContriInfoContriExclusaoIdePeriodo();
                exclusao.idePeriodo.iniValid = r1000.perinivalid.Trim();
                if (!string.IsNullOrEmpty(r1000.perFimvalid?.Trim()))
                {
                    exclusao.idePeriodo.fimValid = r1000.perFimvalid.Trim();
                }

                inclusaoReinf.evtInfoContri.infoContri.Item = exclusao;
            }

            // The event is serialized and signed as EvtInfoContribuinte.Reinf, and the signed root
            // element is what goes into the batch.
            XmlDocument documentoEvento = AssinaEvento<EvtInfoContribuinte.Reinf>(inclusaoReinf);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = inclusaoReinf.evtInfoContri.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-1070
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR1070(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // This builder throws unconditionally. A lote containing an R-1070 document therefore
            // fails in ProcessaLoteReinf before any request, and its result carries this message.
            throw new Exception("Evento R-1070 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-2010
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2010(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            conexao.WriteLineLog("ProcessaR2020()", TipoMensagemLog.CarregaXML);
            Reinf_Declaracao_Evento_R2010 r2010 = new BLL.Reinf.Reinf_Declaracao_Evento_R2010(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (r2010 == null)
            {
                throw new Exception(string.Format("Não foi possível obter os dados do evento 2010 com código {0}.", evento.idReinfDeclaracaoEvento));
            }

            // R-2010 needs at least one linked invoice. An empty or null list aborts the lote.
            List<Reinf_Declaracao_Evento_NFs> listaNotas = new BLL.Reinf.Reinf_Declaracao_Evento_NFs(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (listaNotas == null || listaNotas.Count() == 0)
            {
                throw new Exception(string.Format("Não há notas fiscais vinculadas ao evento {0}.", evento.idReinfDeclaracaoEvento));
            }

            EvtTomadorServicos.Reinf tomadorPrestadorReinf = new EvtTomadorServicos.Reinf();
            tomadorPrestadorReinf.evtServTom = new EvtTomadorServicos.ReinfEvtServTom();
            tomadorPrestadorReinf.evtServTom.id = evento.idEvento;
            tomadorPrestadorReinf.evtServTom.ideEvento = new EvtTomadorServicos.ReinfEvtServTomIdeEvento();

            // An indRetif of 2 adds the receipt of the event being rectified, and other values
            // send no receipt. With 2, a null nrReciboretif makes Trim throw
            // NullReferenceException.
            tomadorPrestadorReinf.evtServTom.ideEvento.indRetif = byte.Parse(evento.indretif.Trim());
            if (tomadorPrestadorReinf.evtServTom.ideEvento.indRetif == 2)
            {
                tomadorPrestadorReinf.evtServTom.ideEvento.nrRecibo = evento.nrReciboretif.Trim();
            }
            tomadorPrestadorReinf.evtServTom.ideEvento.perApur = evento.perapur.Trim();
            tomadorPrestadorReinf.evtServTom.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            tomadorPrestadorReinf.evtServTom.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            tomadorPrestadorReinf.evtServTom.ideEvento.verProc = evento.verproc.Trim();

            tomadorPrestadorReinf.evtServTom.ideContri = new EvtTomadorServicos.ReinfEvtServTomIdeContri();
            tomadorPrestadorReinf.evtServTom.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            // Same 8-digit root as in the other builders: non-digits are removed and the first 8
            // characters are kept.
            tomadorPrestadorReinf.evtServTom.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);


            tomadorPrestadorReinf.evtServTom.infoServTom = new EvtTomadorServicos.ReinfEvtServTomInfoServTom();
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra = new EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObra();
            // The establishment type and work indicator are parsed as bytes. Non-numeric text
            // throws FormatException, and values above 255 throw OverflowException.
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.tpInscEstab = byte.Parse(r2010.Tpinscestab.Trim());
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.nrInscEstab = r2010.nrinscestab.Trim();
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.indObra = byte.Parse(r2010.indObra.Trim());

            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ = new EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServ();
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.cnpjPrestador = r2010.CnpjPrestador.Trim();
            // Amounts use the "#0.00" format. A null amount becomes 0 through GetValueOrDefault
            // and prints as "0.00", and 1234.5 prints as "1234.50". The decimal separator follows
            // the current culture.
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalBruto = r2010.vlrTotalBruto.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalBaseRet = r2010.vlrTotalBaseret.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalRetPrinc = r2010.vlrTotalRetPrinc.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalRetAdic = r2010.vlrTotalretadic.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalNRetPrinc = r2010.vlrTotalNRetPrinc.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.vlrTotalNRetAdic = r2010.vlrTotalnretadic.GetValueOrDefault().ToString("#0.00");
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.indCPRB = byte.Parse(r2010.indcprb.Trim());

            List<EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs> ListaNotasRetorno = new List<EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs>();
            // One nfs entry is created per linked invoice, in the order SelectByEvento returned
            // them.
            foreach (Reinf_Declaracao_Evento_NFs r2010NFs in listaNotas)
            {

                EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs tomaPrestaNFs = new EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs();
                tomaPrestaNFs.serie = r2010NFs.Seriedocto.Trim();
                tomaPrestaNFs.numDocto = r2010NFs.numdocto.Trim();
                // DtEmissaoNF.Value throws InvalidOperationException when the issue date is null.
                tomaPrestaNFs.dtEmissaoNF = r2010NFs.DtEmissaoNF.Value;
                tomaPrestaNFs.vlrBruto = r2010NFs.vlrBruto.GetValueOrDefault().ToString("#0.00");
                // Obs is optional and stays null when absent.
                tomaPrestaNFs.obs = r2010NFs.Obs?.Trim();

                // Service types are loaded per invoice. When there are none, infoTpServ is left
                // unset rather than set to an empty array.
                List<Reinf_Declaracao_Evento_NFs_TipoServico> tipoServicos = new BLL.Reinf.Reinf_Declaracao_Evento_NFs_TipoServico(conexao).SelectByNotaFiscal(r2010NFs.idReinfDeclaracaoEventoNFs);
                if (tipoServicos != null && tipoServicos.Count > 0)
                {
                    List<EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ> listTipoServico = new List<EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ>();
                    foreach (Reinf_Declaracao_Evento_NFs_TipoServico tipoServico in tipoServicos)
                    {
                        EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ servicos = new EvtTomadorServicos.ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ();
                        servicos.tpServico = tipoServico.TipoServico.Trim();
                        servicos.vlrBaseRet = tipoServico.vlrBaseret.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrRetencao = tipoServico.vlrRetencao.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrRetSub = tipoServico.vlrretsub.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrNRetPrinc = tipoServico.vlrNRetPrinc.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos15 = tipoServico.vlrServicos15.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos20 = tipoServico.vlrServicos20.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos25 = tipoServico.vlrServicos25.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrAdicional = tipoServico.vlrAdicional.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrNRetAdic = tipoServico.vlrnretadic.GetValueOrDefault().ToString("#0.00");
                        listTipoServico.Add(servicos);
                    }
                    tomaPrestaNFs.infoTpServ = listTipoServico.ToArray();
                }
                ListaNotasRetorno.Add(tomaPrestaNFs);
            }
            tomadorPrestadorReinf.evtServTom.infoServTom.ideEstabObra.idePrestServ.nfs = ListaNotasRetorno.ToArray();


            // The tomador event is signed as EvtTomadorServicos.Reinf. The type argument must
            // match the object built above, or the serializer throws.
            XmlDocument documentoEvento = AssinaEvento<EvtTomadorServicos.Reinf>(tomadorPrestadorReinf);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = tomadorPrestadorReinf.evtServTom.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-2020
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2020(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            conexao.WriteLineLog("ProcessaR2020()", TipoMensagemLog.CarregaXML);
            Reinf_Declaracao_Evento_R2020 r2020 = new BLL.Reinf.Reinf_Declaracao_Evento_R2020(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (r2020 == null)
            {
                throw new Exception(string.Format("Não foi possível obter os dados do evento 2020 com o código {0}.", evento.idReinfDeclaracaoEvento));
            }

            List<Reinf_Declaracao_Evento_NFs> listaNotas = new BLL.Reinf.Reinf_Declaracao_Evento_NFs(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (listaNotas == null || listaNotas.Count() == 0)
            {
                throw new Exception(string.Format("Não há notas fiscais vinculadas ao evento {0}.", evento.idReinfDeclaracaoEvento));
            }

            EvtPrestadorServicos.Reinf ptrbReinf = new EvtPrestadorServicos.Reinf();
            ptrbReinf.evtServPrest = new EvtPrestadorServicos.ReinfEvtServPrest();
            ptrbReinf.evtServPrest.id = evento.idEvento;
            ptrbReinf.evtServPrest.ideEvento = new EvtPrestadorServicos.ReinfEvtServPrestIdeEvento();

            // A rectification (indRetif 2) requires the receipt of the event being rectified.
            ptrbReinf.evtServPrest.ideEvento.indRetif = byte.Parse(evento.indretif.Trim());
            if (ptrbReinf.evtServPrest.ideEvento.indRetif == 2)
            {
                // Se o evento será retificado
                if (string.IsNullOrEmpty(evento.nrReciboretif))
                {
                    throw new Exception("Deve ser informado o número de recibo do evento a ser retificado.");
                }
                ptrbReinf.evtServPrest.ideEvento.nrRecibo = evento.nrReciboretif.Trim();
            }
            ptrbReinf.evtServPrest.ideEvento.perApur = evento.perapur.Trim();
            ptrbReinf.evtServPrest.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            ptrbReinf.evtServPrest.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            ptrbReinf.evtServPrest.ideEvento.verProc = evento.verproc.Trim();

            ptrbReinf.evtServPrest.ideContri = new EvtPrestadorServicos.ReinfEvtServPrestIdeContri();
            ptrbReinf.evtServPrest.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            ptrbReinf.evtServPrest.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);

            ptrbReinf.evtServPrest.infoServPrest = new EvtPrestadorServicos.ReinfEvtServPrestInfoServPrest();
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest = new EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrest();
            // The provider establishment type is parsed as uint, while the taker's type and work
            // indicator are parsed as bytes.
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.tpInscEstabPrest = uint.Parse(r2020.TpinscestabPrest.Trim());
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.nrInscEstabPrest = r2020.nrinscestabPrest.Trim();

            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador = new EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomador();
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.tpInscTomador = byte.Parse(r2020.TpinscTomador.Trim());
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.nrInscTomador = r2020.nrinscTomador.Trim();
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.indObra = byte.Parse(r2020.indObra.Trim());
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalBruto = r2020.vlrTotalBruto.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalBaseRet = r2020.vlrTotalBaseret.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalRetPrinc = r2020.vlrTotalRetPrinc.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalRetAdic = r2020.vlrTotalretadic.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalNRetPrinc = r2020.vlrTotalNRetPrinc.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.vlrTotalNRetAdic = r2020.vlrTotalnretadic.GetValueOrDefault().ToString("#0.00");

            // Invoices and their service types are mapped as in ProcessaR2010, but into the
            // provider-event classes, with the same "#0.00" amounts and optional infoTpServ.
            List<EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs> ListaNotasR2020 = new List<EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs>();
            foreach (Reinf_Declaracao_Evento_NFs r2020NFs in listaNotas)
            {
                EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs notasR2020 = new EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs();
                notasR2020.serie = r2020NFs.Seriedocto.Trim();
                notasR2020.numDocto = r2020NFs.numdocto.Trim();
                notasR2020.dtEmissaoNF = r2020NFs.DtEmissaoNF.Value;
                notasR2020.vlrBruto = r2020NFs.vlrBruto.GetValueOrDefault().ToString("#0.00");
                notasR2020.obs = r2020NFs.Obs?.Trim();
                List<Reinf_Declaracao_Evento_NFs_TipoServico> tipoServicos = new BLL.Reinf.Reinf_Declaracao_Evento_NFs_TipoServico(conexao).SelectByNotaFiscal(r2020NFs.idReinfDeclaracaoEventoNFs);
                if (tipoServicos != null && tipoServicos.Count > 0)
                {
                    List<EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ> LISTA_EVENTO = new List<EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ>();
                    foreach (Reinf_Declaracao_Evento_NFs_TipoServico tipoServico in tipoServicos)
                    {
                        EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ servicos = new EvtPrestadorServicos.ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ();
                        servicos.tpServico = tipoServico.TipoServico.Trim();
                        servicos.vlrBaseRet = tipoServico.vlrBaseret.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrRetencao = tipoServico.vlrRetencao.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrRetSub = tipoServico.vlrretsub.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrNRetPrinc = tipoServico.vlrNRetPrinc.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos15 = tipoServico.vlrServicos15.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos20 = tipoServico.vlrServicos20.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrServicos25 = tipoServico.vlrServicos25.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrAdicional = tipoServico.vlrAdicional.GetValueOrDefault().ToString("#0.00");
                        servicos.vlrNRetAdic = tipoServico.vlrnretadic.GetValueOrDefault().ToString("#0.00");
                        LISTA_EVENTO.Add(servicos);
                    }

                    notasR2020.infoTpServ = LISTA_EVENTO.ToArray();
                }
                ListaNotasR2020.Add(notasR2020);
                
            }
            ptrbReinf.evtServPrest.infoServPrest.ideEstabPrest.ideTomador.nfs = ListaNotasR2020.ToArray();


            // Signed as EvtPrestadorServicos.Reinf, and the signed root element is placed in the
            // batch entry with the event id.
            XmlDocument documentoEvento = AssinaEvento<EvtPrestadorServicos.Reinf>(ptrbReinf);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = ptrbReinf.evtServPrest.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-2030
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2030(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally, so any lote holding an R-2030 document ends with this
            // message as its error result.
            throw new Exception("Evento R-2030 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-2040
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2040(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally. An R-2040 document makes the whole lote fail before
            // transmission.
            throw new Exception("Evento R-2040 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-2050
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2050(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally. An R-2050 document makes the whole lote fail before
            // transmission.
            throw new Exception("Evento R-2050 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-2060
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2060(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // R-2060 needs its own record but no invoices. Its detail comes from the economic
            // activities loaded below.
            Reinf_Declaracao_Evento_R2060 r2060 = new BLL.Reinf.Reinf_Declaracao_Evento_R2060(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (r2060 == null)
            {
                throw new Exception(string.Format("Não foi possível obter os dados do evento 2060 com o código {0}.", evento.idReinfDeclaracaoEvento));
            }

            EvtInfoCPRB.Reinf ptrbReinf = new EvtInfoCPRB.Reinf();
            ptrbReinf.evtCPRB = new EvtInfoCPRB.ReinfEvtCPRB();
            ptrbReinf.evtCPRB.id = evento.idEvento;
            ptrbReinf.evtCPRB.ideEvento = new EvtInfoCPRB.ReinfEvtCPRBIdeEvento();


            ptrbReinf.evtCPRB.ideEvento.indRetif = byte.Parse(evento.indretif.Trim());
            if (ptrbReinf.evtCPRB.ideEvento.indRetif == 2)
            {
                ptrbReinf.evtCPRB.ideEvento.nrRecibo = evento.nrReciboretif.Trim();
            }
            ptrbReinf.evtCPRB.ideEvento.perApur = evento.perapur.Trim();
            ptrbReinf.evtCPRB.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            ptrbReinf.evtCPRB.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            ptrbReinf.evtCPRB.ideEvento.verProc = evento.verproc.Trim();

            ptrbReinf.evtCPRB.ideContri = new EvtInfoCPRB.ReinfEvtCPRBIdeContri();
            ptrbReinf.evtCPRB.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            ptrbReinf.evtCPRB.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);



            ptrbReinf.evtCPRB.infoCPRB = new EvtInfoCPRB.ReinfEvtCPRBInfoCPRB();

            ptrbReinf.evtCPRB.infoCPRB.ideEstab = new EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstab();
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.nrInscEstab = r2060.nrinscestab.Trim();
            // Tpinscestab is cast rather than parsed, so the stored value is already numeric. It
            // is not trimmed or checked.
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.tpInscEstab = (uint)r2060.Tpinscestab;
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.vlrCPApurTotal = r2060.vlrcpapurTotal.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.vlrCPRBSuspTotal = r2060.vlrcprbsuspTotal.GetValueOrDefault().ToString("#0.00");
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.vlrRecBrutaTotal = r2060.vlrRecBrutaTotal.GetValueOrDefault().ToString("#0.00");

            // Each economic activity of the event becomes one tipoCod entry with its own amounts.
            // An empty list sends an empty tipoCod array.
            List<Reinf_Declaracao_Evento_Atividade_Economica> ListaAtividadeEconomica = new BLL.Reinf.Reinf_Declaracao_Evento_Atividade_Economica(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            List<EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCod> ListaRetAtividade = new List<EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCod>();
            foreach (Reinf_Declaracao_Evento_Atividade_Economica atividadeEconomica in ListaAtividadeEconomica)
            {
                EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCod RetornaRetencao = new EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCod();
                RetornaRetencao.codAtivEcon = atividadeEconomica.codAtividadeEconomica;
                RetornaRetencao.vlrAdicRecBruta = atividadeEconomica.vlradicRecbruta.GetValueOrDefault().ToString("#0.00");
                RetornaRetencao.vlrBcCPRB = atividadeEconomica.vlrbccprb.GetValueOrDefault().ToString("#0.00");
                RetornaRetencao.vlrCPRBapur = atividadeEconomica.vlrCPRBapur.GetValueOrDefault().ToString("#0.00");
                RetornaRetencao.vlrExcRecBruta = atividadeEconomica.vlrexcRecbruta.GetValueOrDefault().ToString("#0.00");
                RetornaRetencao.vlrRecBrutaAtiv = atividadeEconomica.vlrRecbrutaAtividade.GetValueOrDefault().ToString("#0.00");

                // Adjustments are optional per activity and are loaded by the activity id.
                // tipoAjuste stays unset when there are none.
                List<Reinf_Declaracao_Evento_Ajuste> ListaAjustes = new BLL.Reinf.Reinf_Declaracao_Evento_Ajuste(conexao).SelectByAtividadeEconomica(atividadeEconomica.idReinfDeclaracaoEventoAtividade);
                if (ListaAjustes != null && ListaAjustes.Count > 0)
                {
                    List<EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste> ListaAjusteRetorno = new List<EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste>();
                    foreach (Reinf_Declaracao_Evento_Ajuste ajuste in ListaAjustes)
                    {
                        EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste ajustes = new EvtInfoCPRB.ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste();
                        ajustes.codAjuste = ajuste.codAjuste?.ToString();
                        ajustes.descAjuste = ajuste.DescAjuste;
                        // The adjustment date keeps only the year and month through "yyyy-MM",
                        // dropping the day. A null date leaves dtAjuste null.
                        ajustes.dtAjuste = ajuste.DtAjuste?.ToString("yyyy-MM");
                        // tpAjuste is turned into text and then parsed as a byte. A null TpAjuste
                        // passes null to byte.Parse, which throws ArgumentNullException.
                        ajustes.tpAjuste = byte.Parse(ajuste.TpAjuste?.ToString());
                        ajustes.vlrAjuste = ajuste.vlrAjuste.GetValueOrDefault().ToString("#0.00");
                        ListaAjusteRetorno.Add(ajustes);
                    }

                    RetornaRetencao.tipoAjuste = ListaAjusteRetorno.ToArray();
                }
                ListaRetAtividade.Add(RetornaRetencao);
            }
           
            ptrbReinf.evtCPRB.infoCPRB.ideEstab.tipoCod = ListaRetAtividade.ToArray();


            // Signed as EvtInfoCPRB.Reinf, like the other builders, through AssinaEvento.
            XmlDocument documentoEvento = AssinaEvento<EvtInfoCPRB.Reinf>(ptrbReinf);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = ptrbReinf.evtCPRB.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-2070
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2070(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            throw new Exception("Evento R-2070 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-2098
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2098(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // This event needs no record beyond the declaration event. It carries only the period
            // and the contributor identification, without a rectification indicator.
            EvtReabreEvPer.Reinf reinfReabreEvPer = new EvtReabreEvPer.Reinf();
            reinfReabreEvPer.evtReabreEvPer = new EvtReabreEvPer.ReinfEvtReabreEvPer();
            reinfReabreEvPer.evtReabreEvPer.id = evento.idEvento;
            reinfReabreEvPer.evtReabreEvPer.ideEvento = new EvtReabreEvPer.ReinfEvtReabreEvPerIdeEvento();
            reinfReabreEvPer.evtReabreEvPer.ideEvento.perApur = evento.perapur.Trim();
            reinfReabreEvPer.evtReabreEvPer.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            reinfReabreEvPer.evtReabreEvPer.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            reinfReabreEvPer.evtReabreEvPer.ideEvento.verProc = evento.verproc.Trim();

            reinfReabreEvPer.evtReabreEvPer.ideContri = new EvtReabreEvPer.ReinfEvtReabreEvPerIdeContri();
            reinfReabreEvPer.evtReabreEvPer.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            reinfReabreEvPer.evtReabreEvPer.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);

            // Signed as EvtReabreEvPer.Reinf. Its batch entry uses the stored event id.
            XmlDocument documentoEvento = AssinaEvento<EvtReabreEvPer.Reinf>(reinfReabreEvPer);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = reinfReabreEvPer.evtReabreEvPer.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-2099
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR2099(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // The R-2099 record supplies the responsible person and the indicators. Its id is also
            // used later by ConsultaRetornoFechamento to link the totals.
            Reinf_Declaracao_Evento_R2099 r2099 = new BLL.Reinf.Reinf_Declaracao_Evento_R2099(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (r2099 == null)
            {
                throw new Exception(string.Format("Não foi possível obter os dados do evento 2099 com o código {0}.", evento.idReinfDeclaracaoEvento));
            }

            EvtFechamento.Reinf r2099Fechamento = new EvtFechamento.Reinf();
            r2099Fechamento.evtFechaEvPer = new EvtFechamento.ReinfEvtFechaEvPer();
            r2099Fechamento.evtFechaEvPer.id = evento.idEvento;
            r2099Fechamento.evtFechaEvPer.ideEvento = new EvtFechamento.ReinfEvtFechaEvPerIdeEvento();
            r2099Fechamento.evtFechaEvPer.ideEvento.perApur = evento.perapur.Trim();
            r2099Fechamento.evtFechaEvPer.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            r2099Fechamento.evtFechaEvPer.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            r2099Fechamento.evtFechaEvPer.ideEvento.verProc = evento.verproc.Trim();

            r2099Fechamento.evtFechaEvPer.ideContri = new EvtFechamento.ReinfEvtFechaEvPerIdeContri();
            r2099Fechamento.evtFechaEvPer.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            r2099Fechamento.evtFechaEvPer.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);

            r2099Fechamento.evtFechaEvPer.ideRespInf = new EvtFechamento.ReinfEvtFechaEvPerIdeRespInf();
            // The responsible-person fields are copied without trimming, unlike most text fields
            // in the other builders.
            r2099Fechamento.evtFechaEvPer.ideRespInf.cpfResp = r2099.Cpfresp;
            r2099Fechamento.evtFechaEvPer.ideRespInf.email = r2099.Email;
            r2099Fechamento.evtFechaEvPer.ideRespInf.nmResp = r2099.nmresp;
            r2099Fechamento.evtFechaEvPer.ideRespInf.telefone = r2099.Telefone;

            r2099Fechamento.evtFechaEvPer.infoFech = new EvtFechamento.ReinfEvtFechaEvPerInfoFech();
            // compSemMovto is copied as stored, with no parsing or check.
            r2099Fechamento.evtFechaEvPer.infoFech.compSemMovto = r2099.ComSemmovto;
            // Each indicator text is converted with Enum.Parse, ignoring case, into its generated
            // enum. Numeric text is accepted as the underlying value. A null value throws
            // ArgumentNullException, and text that matches no member throws ArgumentException,
            // aborting the lote.
            r2099Fechamento.evtFechaEvPer.infoFech.evtAssDespRec = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtAssDespRec)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtAssDespRec), r2099.evtAssDespRec, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtAssDespRep = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtAssDespRep)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtAssDespRep), r2099.evtAssDespRep, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtComProd = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtComProd)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtComProd), r2099.evtComprod, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtCPRB = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtCPRB)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtCPRB), r2099.evtcprb, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtPgtos = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtPgtos)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtPgtos), r2099.evtPgtos, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtServPr = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtServPr)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtServPr), r2099.evtServpr, true);
            r2099Fechamento.evtFechaEvPer.infoFech.evtServTm = (EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtServTm)System.Enum.Parse(typeof(EvtFechamento.ReinfEvtFechaEvPerInfoFechEvtServTm), r2099.evtServtm, true);

            // Signed as EvtFechamento.Reinf. ProcessaLoteReinf sets the lote to wait for
            // ConsultaRetornoFechamento when this builder runs.
            XmlDocument documentoEvento = AssinaEvento<EvtFechamento.Reinf>(r2099Fechamento);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = r2099Fechamento.evtFechaEvPer.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Processa o Evento R-3010
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR3010(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally, so an R-3010 document aborts its lote before transmission.
            throw new Exception("Evento R-3010 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-5001
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR5001(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally, so an R-5001 document aborts its lote before transmission.
            throw new Exception("Evento R-5001 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-5011
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR5011(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            // Throws unconditionally, so an R-5011 document aborts its lote before transmission.
            throw new Exception("Evento R-5011 não implementado.");
        }

        /// <summary>
        /// Processa o Evento R-9000
        /// </summary>
        /// <param name="declaracao">Declaração vinculada ao evento</param>
        /// <param name="evento">Evento a ser processado</param>
        private EnvioLoteEventos.TArquivoeReinf ProcessaR9000(Reinf_Declaracao declaracao, Reinf_Declaracao_Evento evento)
        {
            Reinf_Declaracao_Evento_R9000 r9000 = new BLL.Reinf.Reinf_Declaracao_Evento_R9000(conexao).SelectByEvento(evento.idReinfDeclaracaoEvento);
            if (r9000 == null)
            {
                // A missing R-9000 record aborts the lote, as in the other builders.
                throw new Exception(string.Format("Não foi possível obter os dados do evento 9000 com o código {0}.", evento.idReinfDeclaracaoEvento));
            }

            EvtExclusao.Reinf evtExclusao = new EvtExclusao.Reinf();
            evtExclusao.evtExclusao = new EvtExclusao.ReinfEvtExclusao();
            evtExclusao.evtExclusao.id = evento.idEvento;
            evtExclusao.evtExclusao.ideEvento = new EvtExclusao.ReinfEvtExclusaoIdeEvento();
            // This event has no period in ideEvento. The period and type of the excluded event go
            // in infoExclusao instead.
            evtExclusao.evtExclusao.ideEvento.tpAmb = (uint)evento.TipoAmbiente;
            evtExclusao.evtExclusao.ideEvento.procEmi = byte.Parse(evento.procEmi.Trim());
            evtExclusao.evtExclusao.ideEvento.verProc = evento.verproc.Trim();

            evtExclusao.evtExclusao.ideContri = new EvtExclusao.ReinfEvtExclusaoIdeContri();
            evtExclusao.evtExclusao.ideContri.tpInsc = byte.Parse(evento.Tpinsc.Trim());
            evtExclusao.evtExclusao.ideContri.nrInsc = Regex.Replace(evento.nrinscContribuinte.Trim(), "[^0-9]", "").Substring(0, 8);

            evtExclusao.evtExclusao.infoExclusao = new EvtExclusao.ReinfEvtExclusaoInfoExclusao();
            // Only the receipt is trimmed here. perApur and TpEvento are sent as stored.
            evtExclusao.evtExclusao.infoExclusao.nrRecEvt = r9000.nrRecevt.Trim();
            evtExclusao.evtExclusao.infoExclusao.perApur = r9000.perapur;
            evtExclusao.evtExclusao.infoExclusao.tpEvento = r9000.TpEvento;

            XmlDocument documentoEvento = AssinaEvento<EvtExclusao.Reinf>(evtExclusao);

            return new EnvioLoteEventos.TArquivoeReinf()
            {
                id = evtExclusao.evtExclusao.id,
                Any = documentoEvento.DocumentElement
            };
        }

        /// <summary>
        /// Serializes the event with an XmlSerializer built for T, loads the text as an XmlDocument
        /// and signs it with the configured certificate. T must be the runtime type of reinf,
        /// because the serializer throws for an object of another type.
        /// </summary>
        private XmlDocument AssinaEvento<T>(object reinf)
        {
            conexao.WriteLineLog("Inicio AssinaEvento()", TipoMensagemLog.CarregaXML);

            XmlSerializer x = new XmlSerializer(typeof(T));

            MemoryStream memoryStream = new MemoryStream();
            StreamWriter xmlWriter = new StreamWriter(memoryStream, Encoding.UTF8);
            
            XmlDocument doc = new XmlDocument();

            x.Serialize(xmlWriter, reinf);
            // The stream is rewound before reading, so the reader receives the whole serialized
            // text rather than nothing.
            memoryStream.Seek(0, SeekOrigin.Begin);

            StreamReader sr = new StreamReader(memoryStream, Encoding.UTF8);
            doc.LoadXml(sr.ReadToEnd());

            // The certificate is fetched once per event rather than once per batch. Each call
            // therefore looks it up again by the configured serial.
            X509Certificate2 cert = CertificadoDigital.GetCertificado(Configuracao.SerialCertificadoDigital);
            // The signer receives the root name "Reinf", the attribute name "id" and SHA-256. Its
            // returned document replaces the unsigned one and is what the caller puts in the
            // batch.
            doc = new AssinaturaDigital().AssinaDocumento(cert, "Reinf", doc, TipoAssinatura.Signed, true, "id", TipoAlgoritmoAssinatura.sha256);

            conexao.WriteLineLog("Fim AssinaEvento()", TipoMensagemLog.CarregaXML);

            return doc;
        }


        /// <summary>
        /// Turns a response node into a typed object by writing its outer XML to a memory stream
        /// and deserializing it with XmlSerializer for T. It serves both the batch-reception
        /// response and the consolidated-information response.
        /// </summary>
        private static T ConvertNode<T>(XmlNode node) where T : class
        {
            MemoryStream stm = new MemoryStream();

            StreamWriter stw = new StreamWriter(stm);
            stw.Write(node.OuterXml);
            // Flush is needed before rewinding, because StreamWriter buffers characters. Without
            // it the stream could still be empty when deserialization starts.
            stw.Flush();

            stm.Position = 0;

            XmlSerializer ser = new XmlSerializer(typeof(T));
            // Deserialize throws InvalidOperationException when the XML root does not match the
            // type T is mapped to.
            return ser.Deserialize(stm) as T;
        }
    }
}
