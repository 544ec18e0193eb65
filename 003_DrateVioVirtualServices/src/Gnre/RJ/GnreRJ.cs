/*
 * Sends the ICMS payment guide for a freight bill in an electronic-document batch to the RJ state
 * collection web service, and later queries the result. ProcessarLote is the only entry point.
 * From the batch's transmission row it decides whether to build and send a new payment document
 * (EnviarDados, GeraEmitente, GeraDocumento, GeraItemDocumento, then RegistraTransmissaoGNRE) or
 * to query a pending one (ConsultarDados). A successful query stores the returned guides and
 * generates the financial entry. All methods share one database connection, used by every
 * business-layer object and transaction, and a lazily loaded configuration that supplies the web
 * proxy. Each outcome is written to the batch row and the transmission row, and the transmission's
 * situation decides what the next call does.
 */
using DrateVio.Virtual.Services.WS.GNRE.RJ;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.Dratevioi;
using DrateVio.Virtual.Util.Helpers;
using DrateVio.Virtual.OpenAccess;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Gnre_Transmissao_BLL = DrateVio.Virtual.BLL.Dratevioi.Gnre_Transmissao;
using Gnre_Transmissao_Guia_BLL = DrateVio.Virtual.BLL.Dratevioi.Gnre_Transmissao_Guia;
using Gnre_Transmissao_Retorno_BLL = DrateVio.Virtual.BLL.Dratevioi.Gnre_Transmissao_Retorno;
using DocumentoEletronicoLote_BLL = DrateVio.Virtual.BLL.DocumentoEletronicoLote;
using Cadastro_BLL = DrateVio.Virtual.BLL.Cadastro;
using Conhecimento_NotaFiscal_BLL = DrateVio.Virtual.BLL.Conhecimento_NotaFiscal;

namespace DrateVio.Virtual.Services.Gnre.RJ
{
    /// <summary>
    /// The only fields are the connection and the configuration, so one instance can process
    /// several batches in turn on the same connection.
    /// </summary>
    public class GnreRJ
    {
        /// <summary>
        /// Built in the constructor but filled by Carregar only on the first ProcessarLote. Both
        /// web service calls read its Proxy, so it must be loaded before ConsultarDados or
        /// EnviarDados run.
        /// </summary>
        private Configuracao configuracao;
        /// <summary>
        /// Every business-layer object and every transaction opened here uses this connection, so
        /// all reads and writes for one batch go through it.
        /// </summary>
        private AvaConnection conexao;

        private Configuracao Configuracao
        {
            get
            {
                return configuracao;
            }
        }

        /// <summary>
        /// The configuration gets the same connection and is loaded later, on demand.
        /// </summary>
        public GnreRJ(AvaConnection pConexao)
        {
            conexao = pConexao;
            configuracao = new Configuracao(pConexao);
        }

        /// <summary>
        /// Each call either sends the batch or queries its pending transmission. Exceptions are
        /// returned as a failed RetornoWSDrateVio and are never thrown to the caller.
        /// </summary>
        internal RetornoWSDrateVio ProcessarLote(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa)
        {
            var retorno = new RetornoWSDrateVio() { sucesso = false };

            try
            {
                // Once Carregado is true, Carregar is not called again. A later batch of another
                // Grupo or Empresa on the same instance therefore keeps the first one's
                // configuration.
                if (!Configuracao.Carregado)
                {
                    Configuracao.Carregar(conhecimento.Grupo, conhecimento.Empresa);
                }

                // A transmission that ended in Erro is left out: the batch is then sent again with a
                // new transmission.
                var gnre_TransmissaoList = new Gnre_Transmissao_BLL(conexao).SelectByLote(documentoEletronicoLote.Grupo, documentoEletronicoLote.Empresa, documentoEletronicoLote.Uf, documentoEletronicoLote.TipoDocumento, documentoEletronicoLote.NumeroLote).Where(t => t.Situacao != (int)GnreTransmissaoSituacao.Erro).ToList();
                // A batch may own at most one other transmission. With two or more, the code cannot
                // tell which session id to query, so it stops.
                if (gnre_TransmissaoList.Count > 1)
                {
                    throw new Exception(String.Format("Há mais de uma GNRE vinculada ao lote {0}. Contate o administrador do sistema.", documentoEletronicoLote.NumeroLote));
                }

                Gnre_Transmissao gnre_Transmissao = null;
                if (gnre_TransmissaoList.Count > 0)
                {
                    // The list has exactly one element here, so FirstOrDefault returns null only
                    // when that element itself is null.
                    gnre_Transmissao = gnre_TransmissaoList.FirstOrDefault();
                    if (gnre_Transmissao == null)
                    {
                        throw new Exception(String.Format("Ocorreu um erro inesperado ao obter a GNRE vinculada ao lote {0}. Contate o administrador do sistema.", documentoEletronicoLote.NumeroLote));
                    }
                }

                // Only a transmission that is in processing or already sent is queried. No
                // transmission, or one in any other state, such as Processada, leads to a new send.
                if (gnre_Transmissao != null && (gnre_Transmissao.Situacao == (int)GnreTransmissaoSituacao.EmProcessamento || gnre_Transmissao.Situacao == (int)GnreTransmissaoSituacao.Enviada))
                {
                    // ConsultarDados may move the transmission to Processada, keep it Enviada or
                    // set it to Erro, and the next call acts on that state.
                    retorno = ConsultarDados(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Transmissao, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);
                }
                else
                {
                    // EnviarDados registers a new transmission in Enviada state only when the
                    // service accepts the document.
                    retorno = EnviarDados(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);
                    if (retorno.sucesso)
                    {
                        // The nested call normally finds the transmission just registered as
                        // Enviada and queries it at once, so it does not send again. Its result is
                        // discarded and this call returns the send result, though any state the
                        // query writes to the database stays.
                        ProcessarLote(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);
                    }
                }
            }
            catch (Exception exc)
            {
                retorno = new RetornoWSDrateVio(exc);
            }

            return retorno;
        }

        private RetornoWSDrateVio ConsultarDados(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, Conhecimento conhecimento, Gnre_Transmissao gnre_transmissao, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa)
        {
            var retorno = new RetornoWSDrateVio() { sucesso = false };

            try
            {
                // The endpoint comes from the GerarDocumentoArrecadacaoWS app setting, and the
                // fixed address is used only when that key is absent.
                var ws = new GerarDocumentoArrecadacaoWS() { Proxy = Network.CreateWebProxy(Configuracao.Proxy), Url = System.Configuration.ConfigurationManager.AppSettings["GerarDocumentoArrecadacaoWS"] ?? "https://www1.fazenda.rj.gov.br/projetoGCTBradesco/br/gov/rj/sef/gct/webservice/GerarDocumentoArrecadacaoWS.jws" };
                // The issuer's CNPJ/CPF string must be all digits for long.Parse. The session id
                // is the one stored by RegistraTransmissaoGNRE when the batch was sent.
                ConsultaDadosWebService consultaDadosWebService = ws.consultarDados(long.Parse(documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento), true, gnre_transmissao.idsessao);
                // Return code 0 completes the transmission, codes 13 and 15 leave it waiting, and
                // any other code marks it failed. A null code fails this comparison and then makes
                // .Value below throw, which the outer catch turns into the returned result.
                if (consultaDadosWebService.Retorno.CodigoRetorno == 0)
                {
                    // An open transaction is reused rather than nested, and the commit below then
                    // commits it as well.
                    if (!conexao.InTransaction)
                    {
                        conexao.BeginTransaction();
                    }

                    try
                    {
                        gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Processada;
                        new Gnre_Transmissao_BLL(conexao).Update(gnre_transmissao);

                        documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Processado;
                        documentoEletronicoLote.CodigoStatusResposta = (int?)consultaDadosWebService.Retorno.CodigoRetorno;
                        documentoEletronicoLote.DescricaoStatusResposta = consultaDadosWebService.Retorno.MensagemRetorno;
                        documentoEletronicoLote.DtResposta = DateTime.Now;
                        new DocumentoEletronicoLote_BLL(conexao).Update(documentoEletronicoLote);

                        // Each returned document becomes one guide. Its first payment item
                        // supplies the control number, and the amounts are the sums over its
                        // items. With no items, the guide is stored without them.
                        foreach (var documentosRetorno in consultaDadosWebService.DocsRetorno)
                        {
                            var gnreRetorno = new Gnre_Transmissao_Guia();
                            gnreRetorno.CodigoBarras = documentosRetorno.ListaCodigoBarra;
                            // The service returns the payment date day first, as it was sent.
                            gnreRetorno.DTPagamento = DateTime.Parse(documentosRetorno.DataPagamento, new System.Globalization.CultureInfo("pt-BR"));
                            gnreRetorno.IdTransmissao = gnre_transmissao.id;
                            gnreRetorno.Mensagem = documentosRetorno.MsgInsercao;
                            gnreRetorno.NossoNumeroSEFAZ = documentosRetorno.NossoNumeroSEFAZ;

                            // Only the first item is read for the control number. It holds the
                            // batch number that GeraItemDocumento sent in NumControleContribuinte,
                            // so int.Parse reads it back as a number.
                            var itemPagamentoRetorno = documentosRetorno.ItensRetorno.ToList().FirstOrDefault();
                            if (itemPagamentoRetorno != null)
                            {
                                gnreRetorno.NumeroControle = int.Parse(itemPagamentoRetorno.NumControleContribuinte);
                                // The casts to decimal? make Sum skip null amounts and give 0 when
                                // every amount is null.
                                gnreRetorno.ValorMora = documentosRetorno.ItensRetorno.Sum(i => (decimal?)i.ValorICMSMora);
                                gnreRetorno.ValorMulta = documentosRetorno.ItensRetorno.Sum(i => (decimal?)i.ValorICMSMulta);
                                gnreRetorno.ValorPrincipal = documentosRetorno.ItensRetorno.Sum(i => (decimal?)i.ValorICMSPrincipal);
                                gnreRetorno.ValorTotal = documentosRetorno.ItensRetorno.Sum(i => (decimal?)i.ValorICMSTotal);
                            }

                            // Each guide takes its own sequence value before its insert.
                            gnreRetorno.id = new Gnre_Transmissao_Guia_BLL(conexao).GeraSequencia();
                            gnreRetorno.DtInc = DateTime.Now;

                            new Gnre_Transmissao_Guia_BLL(conexao).Insert(gnreRetorno, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
                        }

                        // The financial entry is created inside the same transaction, so an error
                        // it reports rolls back the guides and the Processada states written
                        // above.
                        var retornoFncGeraContaapagarGnre = new Gnre_Transmissao_BLL(conexao).GeraFinanceiro(gnre_transmissao.id, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
                        if (retornoFncGeraContaapagarGnre.Erro)
                        {
                            throw new Exception(retornoFncGeraContaapagarGnre.Mensagem);
                        }

                        if (conexao.InTransaction)
                        {
                            conexao.CommitTransaction();
                        }

                        retorno = new RetornoWSDrateVio() { sucesso = true, mensagem = "" };
                    }
                    catch
                    {
                        // Any failure, including one from GeraFinanceiro, undoes the whole success
                        // branch before the exception reaches the outer catch.
                        if (conexao.InTransaction)
                        {
                            conexao.RollbackTransaction();
                        }
                        throw;
                    }
                }
                else if (consultaDadosWebService.Retorno.CodigoRetorno.Value == 13L || consultaDadosWebService.Retorno.CodigoRetorno.Value == 15L)
                {
                    gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Enviada;
                    new Gnre_Transmissao_BLL(conexao).Update(gnre_transmissao);
                    retorno = new RetornoWSDrateVio() { sucesso = true, mensagem = consultaDadosWebService.Retorno.MensagemRetorno };
                }
                else
                {
                    // Failures use the same transaction pattern as success: transmission and batch
                    // both set to Erro, plus one error row per failure.
                    if (!conexao.InTransaction)
                    {
                        conexao.BeginTransaction();
                    }

                    try
                    {
                        gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Erro;
                        new Gnre_Transmissao_BLL(conexao).Update(gnre_transmissao);

                        documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro;
                        documentoEletronicoLote.CodigoStatusResposta = (int?)consultaDadosWebService.Retorno.CodigoRetorno;
                        documentoEletronicoLote.DescricaoStatusResposta = consultaDadosWebService.Retorno.MensagemRetorno;
                        documentoEletronicoLote.DtResposta = DateTime.Now;
                        new DocumentoEletronicoLote_BLL(conexao).Update(documentoEletronicoLote);

                        // One error row is written per reported failure, with the overall return
                        // code and the failure's own message.
                        foreach (var falha in consultaDadosWebService.ListaFalha)
                        {
                            var gnreRetorno = new Gnre_Transmissao_Retorno();
                            gnreRetorno.CodigoMensagem = consultaDadosWebService.Retorno.CodigoRetorno.Value;
                            gnreRetorno.DescricaoMensagem = falha.Mensagem;
                            gnreRetorno.DtInc = DateTime.Now;
                            gnreRetorno.DtRetorno = DateTime.Now;
                            gnreRetorno.IdTransmissao = gnre_transmissao.id;
                            gnreRetorno.id = new Gnre_Transmissao_Retorno_BLL(conexao).GeraSequencia();

                            new Gnre_Transmissao_Retorno_BLL(conexao).Insert(gnreRetorno, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
                        }

                        if (conexao.InTransaction)
                        {
                            conexao.CommitTransaction();
                        }

                        // Nothing is thrown here, so the caller gets a failed result carrying the
                        // service's message. The Erro state makes the next ProcessarLote skip this
                        // transmission and send the batch again.
                        retorno = new RetornoWSDrateVio() { sucesso = false, mensagem = consultaDadosWebService.Retorno.MensagemRetorno };
                    }
                    catch
                    {
                        if (conexao.InTransaction)
                        {
                            conexao.RollbackTransaction();
                        }
                        throw;
                    }
                }
            }
            catch (Exception exc)
            {
                // Parsing errors, web service errors and the rethrown database errors all end
                // here, after any rollback.
                retorno = new RetornoWSDrateVio(exc);
            }

            return retorno;
        }

        private RetornoWSDrateVio EnviarDados(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa)
        {
            // The due date is computed outside the try block, so an exception here reaches the
            // caller instead of becoming a failed RetornoWSDrateVio. ProcessarLote still catches
            // it.
            var dataVencimento = Gnre.CalculaVencimentoGnre(gnre_Parametrizacao_Grupo_Empresa);
            var retorno = new RetornoWSDrateVio() { sucesso = false };
            try
            {
                // A Cadastro whose Codigo is null or blank counts as not found, so the send stops
                // before any web service call.
                var cadastroParticipante = new Cadastro_BLL(conexao).Select(documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento);
                if (cadastroParticipante.Codigo == null || cadastroParticipante.Codigo.Trim() == "")
                {
                    throw new Exception("Não foi possível localizar o cadastro do CNPJ/CPF " + documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento);
                }
                // The e-mail is required because GeraEmitente sends it as part of the issuer.
                if (cadastroParticipante.Email == null || cadastroParticipante.Email.Trim() == "")
                {
                    throw new Exception("O contribuinte " + cadastroParticipante.NomeFantasia + " não possui e-mail cadastrado.");
                }
                var emitente = GeraEmitente(documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento, cadastroParticipante.Email);

                // One payment document is sent per freight bill, put in an array because
                // enviarDados takes a list of documents.
                var documentos = new List<Documento>();
                var documento = GeraDocumento(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, dataVencimento, cadastroParticipante);
                documentos.Add(documento);

                ChamadaDadosWebServiceRefLote wsRetorno = new GerarDocumentoArrecadacaoWS() { Proxy = Network.CreateWebProxy(Configuracao.Proxy), Url = System.Configuration.ConfigurationManager.AppSettings["GerarDocumentoArrecadacaoWS"] ?? "https://www1.fazenda.rj.gov.br/projetoGCTBradesco/br/gov/rj/sef/gct/webservice/GerarDocumentoArrecadacaoWS.jws" }.enviarDados(emitente, documentos.ToArray());
                // Only return code 14 registers a transmission. With any other code no
                // transmission row is written, so the next ProcessarLote sends again.
                if (wsRetorno.Retorno.CodigoRetorno == 14)
                {
                    retorno = RegistraTransmissaoGNRE(documentoEletronicoLote, conhecimento, wsRetorno);
                }
                else
                {
                    // The rejection goes into the send-status fields, not the response fields that
                    // ConsultarDados fills, and this update runs outside a transaction.
                    documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro;
                    documentoEletronicoLote.CodigoStatusEnvio = (int?)wsRetorno.Retorno.CodigoRetorno;
                    documentoEletronicoLote.DescricaoStatusEnvio = wsRetorno.Retorno.MensagemRetorno;
                    documentoEletronicoLote.DtEnvio = DateTime.Now;
                    new DocumentoEletronicoLote_BLL(conexao).Update(documentoEletronicoLote);
                    retorno = new RetornoWSDrateVio() { sucesso = false, mensagem = wsRetorno.Retorno.MensagemRetorno };
                }
            }
            catch (Exception exc)
            {
                retorno = new RetornoWSDrateVio(exc);
            }

            return retorno;
        }

        /// <summary>
        /// long.Parse throws FormatException if the string holds anything but digits, and leading
        /// zeros are not kept in the number: "0123" becomes 123.
        /// </summary>
        private DrateVio.Virtual.Services.WS.GNRE.RJ.Emitente GeraEmitente(string cnpjCpfCodigoEmissorDocumento, string email)
        {
            var emitente = new Emitente();
            emitente.CnpjEmitente = long.Parse(cnpjCpfCodigoEmissorDocumento);
            emitente.Email = email;
            return emitente;
        }

        /// <summary>
        /// Builds the single document, with one payment item per invoice linked to the freight
        /// bill. The due date is sent as the payment date, formatted day first, and the document
        /// and payment types are fixed.
        /// </summary>
        private Documento GeraDocumento(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, DateTime dataVencimento, Cadastro cadastroParticipante)
        {
            var documento = new Documento();
            documento.DataPagamento = dataVencimento.ToString("dd/MM/yyyy");
            documento.TipoDocumento = (int)GnreDocumentoRJTipoDocumento.ICMS;
            documento.TipoPagamento = (int)GnreDocumentoRJTipoPagamento.Debito_Conta_Corrente;

            var notasFiscaisConhecimento = new Conhecimento_NotaFiscal_BLL(conexao).SelectByConhecimento(conhecimento.Grupo, conhecimento.Empresa, conhecimento.Filial, conhecimento.Unidade, conhecimento.DiferenciadorNumero, conhecimento.Serie, conhecimento.Numero);
            // Stopping on zero invoices also keeps the share below from dividing by zero.
            if (notasFiscaisConhecimento.Count == 0)
            {
                throw new Exception(String.Format("O conhecimento {0} do lote {1} não possui nenhuma nota fiscal vinculada.", conhecimento.Numero, documentoEletronicoLote.NumeroLote));
            }
            var itensPagamento = new List<ItemPagamento>();
            // The bill's ICMS is shared among the items; the last one takes the cents the rounding leaves.
            decimal valorICMS = conhecimento.ValorICMSOutraUF.Value, parcelaICMS = Math.Round(valorICMS / notasFiscaisConhecimento.Count, 2);
            foreach (var conhecimento_NotaFiscal in notasFiscaisConhecimento)
            {
                var itemPagamento = GeraItemDocumento(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, dataVencimento, cadastroParticipante, conhecimento_NotaFiscal,
                    itensPagamento.Count == notasFiscaisConhecimento.Count - 1 ? valorICMS - parcelaICMS * itensPagamento.Count : parcelaICMS);
                itensPagamento.Add(itemPagamento);
            }
            documento.ItensPagamentos = itensPagamento.ToArray();

            return documento;
        }

        /// <summary>
        /// Fills one payment item from the participant's record, the parametrization and one
        /// invoice, using the amount share that GeraDocumento passes in.
        /// </summary>
        private ItemPagamento GeraItemDocumento(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, DateTime dataVencimento, Cadastro cadastroParticipante, Conhecimento_NotaFiscal conhecimento_NotaFiscal, decimal valorICMS)
        {
            var itemPagamento = new ItemPagamento();
            // A missing CEP is sent as 0.
            itemPagamento.CepContribuinte = cadastroParticipante.Cep ?? 0;
            itemPagamento.Cnpj = long.Parse(documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento);
            itemPagamento.DataVencimento = dataVencimento.ToString("dd/MM/yyyy");
            itemPagamento.DiaVencimento = dataVencimento.Day;
            itemPagamento.EnderecoContribuinte = cadastroParticipante.Endereco;
            itemPagamento.InformacoesComplementares = cadastroParticipante.Complemento;
            itemPagamento.MunicipioContribuinte = cadastroParticipante.Cidade;
            // Nature and its qualification are sent only when parametrized, and a non-numeric code
            // makes int.Parse throw.
            if (gnre_Parametrizacao.CodigoNaturezaSefaz != null)
            {
                itemPagamento.Natureza = int.Parse(gnre_Parametrizacao.CodigoNaturezaSefaz);
            }
            if (gnre_Parametrizacao.CodigoQualificacaoNatureza != null)
            {
                itemPagamento.NaturezaQualificacao = int.Parse(gnre_Parametrizacao.CodigoQualificacaoNatureza);
            }
            // An empty corporate name, after trimming, falls back to the trade name.
            itemPagamento.NomeRazaoSocial = cadastroParticipante.RazaoSocial.Trim() == "" ? cadastroParticipante.NomeFantasia : cadastroParticipante.RazaoSocial;
            itemPagamento.NotaFiscalCnpj = long.Parse(conhecimento_NotaFiscal.CnpjCpfCodigoEmissor);
            // The invoice must have an emission date, since .Value throws when it is null.
            itemPagamento.NotaFiscalDataEmissao = conhecimento_NotaFiscal.DtEmissao.Value.ToString("dd/MM/yyyy");
            itemPagamento.NotaFiscalNumero = conhecimento_NotaFiscal.NumeroNotaFiscal;
            itemPagamento.NotaFiscalSerie = int.Parse(conhecimento_NotaFiscal.SerieNotaFiscal);
            // Any invoice not flagged as NF-e is sent with type M.
            itemPagamento.NotaFiscalTipo = (conhecimento_NotaFiscal.EmissaoEletronica == (int)NFeEmissaoEletronica.NFe ? "NF-e" : "M");
            itemPagamento.TipoApuracao = (int)GnreItemPagamentoRJTipoApuracao.Normal;
            // More than 11 characters is taken as a CNPJ (14 digits), anything shorter as a CPF
            // (11 digits).
            itemPagamento.TipoId = (documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento.Length > 11 ? (int)GnreItemPagamentoRJTipoIdContribuinte.CNPJ : (int)GnreItemPagamentoRJTipoIdContribuinte.CPF);
            itemPagamento.TipoPeriodoApuracao = "M";
            itemPagamento.UfContribuinte = cadastroParticipante.Uf;
            // Principal and total are both the item's share of the other-state ICMS of the
            // freight bill, so no interest or fine is ever declared.
            itemPagamento.ValorICMSPrincipal = (double?)valorICMS;
            itemPagamento.ValorTotal = (double?)valorICMS;
            // The batch number serves as the taxpayer control number, and ConsultarDados parses it
            // back from the first returned item.
            itemPagamento.NumControleContribuinte = documentoEletronicoLote.NumeroLote.ToString();
            // A shared helper picks the product code from the parametrization and the freight
            // bill.
            itemPagamento.CodigoProduto = Gnre.GetCodigoProdutoSefaz(conexao, gnre_Parametrizacao, conhecimento);

            return itemPagamento;
        }

        /// <summary>
        /// Records an accepted send in one transaction: it inserts the transmission in Enviada
        /// state with the session id and moves the batch to waiting for a response. On error it
        /// rolls back and rethrows to EnviarDados, which turns the exception into a failed result.
        /// </summary>
        private RetornoWSDrateVio RegistraTransmissaoGNRE(DocumentoEletronicoLote documentoEletronicoLote, Conhecimento conhecimento, ChamadaDadosWebServiceRefLote wsRetorno)
        {
            // As in ConsultarDados, an open transaction is joined here and then committed below.
            if (!conexao.InTransaction)
            {
                conexao.BeginTransaction();
            }

            try
            {
                var gnre_transmissao = new Gnre_Transmissao();
                gnre_transmissao.CodigoRetorno = wsRetorno.Retorno.CodigoRetorno;
                gnre_transmissao.DtTransmissao = DateTime.Now;
                gnre_transmissao.Empresa = documentoEletronicoLote.Empresa;
                gnre_transmissao.Grupo = documentoEletronicoLote.Grupo;
                gnre_transmissao.uf = documentoEletronicoLote.Uf;
                // ConsultarDados later passes this session id back to the service.
                gnre_transmissao.idsessao = wsRetorno.IdSessao;
                gnre_transmissao.MensagemRetorno = wsRetorno.Retorno.MensagemRetorno;
                gnre_transmissao.NumeroLote = documentoEletronicoLote.NumeroLote;
                // Enviada is one of the two states that make the next ProcessarLote query instead
                // of send.
                gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Enviada;
                gnre_transmissao.TipoDocumento = documentoEletronicoLote.TipoDocumento;
                gnre_transmissao.id = new Gnre_Transmissao_BLL(conexao).GeraSequencia();
                gnre_transmissao.DtInc = DateTime.Now;
                new Gnre_Transmissao_BLL(conexao).Insert(gnre_transmissao, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);

                documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Processando_Aguardando_Resposta;
                documentoEletronicoLote.CodigoStatusEnvio = (int?)wsRetorno.Retorno.CodigoRetorno;
                documentoEletronicoLote.DescricaoStatusEnvio = wsRetorno.Retorno.MensagemRetorno;
                documentoEletronicoLote.DtEnvio = DateTime.Now;
                // A null session id leaves the receipt number unchanged. A non-numeric one makes
                // long.Parse throw, which rolls back the transmission insert.
                if (wsRetorno.IdSessao != null)
                {
                    documentoEletronicoLote.NumeroReciboEntrega = long.Parse(wsRetorno.IdSessao);
                }
                new DocumentoEletronicoLote_BLL(conexao).Update(documentoEletronicoLote);

                if (conexao.InTransaction)
                {
                    conexao.CommitTransaction();
                }

                return new RetornoWSDrateVio() { sucesso = true, idsessao = wsRetorno.IdSessao, mensagem = wsRetorno.Retorno.MensagemRetorno };
            }
            catch
            {
                if (conexao.InTransaction)
                {
                    conexao.RollbackTransaction();
                }
                throw;
            }
        }
    }
}
