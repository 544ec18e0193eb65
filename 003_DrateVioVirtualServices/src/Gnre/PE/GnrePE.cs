/*
 * Sends one lot's interstate ICMS guide (receita 100030) to the GNRE web services and then follows
 * up on the state's answer. ProcessarLote is the entry point. It loads the configuration and looks
 * up the lot's non-error transmission. If that transmission is still waiting it is queried through
 * ConsultarDados; otherwise EnviarDados builds and sends a new guide, and after a successful send
 * ProcessarLote waits 30 seconds and calls itself so the new transmission gets queried.
 * EnviarDados asks the state configuration service which fields the UF requires and fills them,
 * partly through per-UF handlers, and RegistraTransmissaoGNRE stores the receipt. ConsultarDados
 * parses the fixed-width result text into guide and error rows and updates transmission and lot
 * status in a transaction on the shared connection.
 */
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Services.WS.GNRE.PE.CONFIGUF;
using DrateVio.Virtual.Services.WS.GNRE.PE.CONSULTA;
using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.Dratevioi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;

namespace DrateVio.Virtual.Services.Gnre.PE {

    /// <summary>
    /// Holds one connection for every BLL call and web-service setup, plus per-instance caches
    /// (Conhecimento, Remetente, Manifesto) that are filled while EnviarDados runs.
    /// </summary>
    public class GnrePE {
        /// <summary>
        /// Shared connection: every BLL object here is built on it, and the transactions begun,
        /// committed and rolled back here all run on it.
        /// </summary>
        private AvaConnection conexao;
        /// <summary>
        /// Loaded lazily in ProcessarLote; the proxy and the certificate serial for every
        /// web-service call are read from it.
        /// </summary>
        private Configuracao configuracao;
        private Configuracao Configuracao { get { return this.configuracao; } }

        /// <summary>
        /// Cached on first use by CarregaRemetente and never reset, so an instance reused for
        /// another conhecimento keeps the first sender it loaded.
        /// </summary>
        private DrateVio.Virtual.Types.Cadastro Remetente { get; set; }
        /// <summary>
        /// Set at the start of EnviarDados; CarregaRemetente, CarregaManifesto and the per-UF
        /// handlers' error messages read it, so it must be set before any of them run.
        /// </summary>
        private DrateVio.Virtual.Types.Conhecimento Conhecimento { get; set; }
        /// <summary>
        /// Cached by CarregaManifesto in the same way as Remetente: loaded once per instance.
        /// </summary>
        private DrateVio.Virtual.Types.Manifesto Manifesto { get; set; }

        /// <summary>
        /// Only stores the connection and builds Configuracao on it; the configuration is not
        /// loaded until ProcessarLote runs with a conhecimento's Grupo and Empresa.
        /// </summary>
        public GnrePE(AvaConnection pConexao) {
            conexao = pConexao;
            configuracao = new Configuracao(pConexao);
        }


        /// <summary>
        /// Chooses between querying and sending for one lot. Errors from any step, including those
        /// thrown by EnviarDados, which has no catch of its own, are caught at the end and returned
        /// as a failed RetornoWSDrateVio, so callers receive a result rather than an exception.
        /// </summary>
        internal RetornoWSDrateVio ProcessarLote(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, DrateVio.Virtual.Types.Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa) {
            var ret = new RetornoWSDrateVio { sucesso = false };
            try {
                // Loading happens once per instance; later calls reuse the configuration of the
                // first conhecimento's Grupo and Empresa.
                if (!this.Configuracao.Carregado)
                    this.Configuracao.Carregar(conhecimento.Grupo, conhecimento.Empresa);

                // A transmission that ended in Situacao 2 (error) is left out: the lot is then sent
                // again with a new transmission.
                var gnreTransmissao_list = new Virtual.BLL.Dratevioi.Gnre_Transmissao(this.conexao).SelectByLote(documentoEletronicoLote.Grupo, documentoEletronicoLote.Empresa, documentoEletronicoLote.Uf, documentoEletronicoLote.TipoDocumento, documentoEletronicoLote.NumeroLote).Where(t => t.Situacao != (int)GnreTransmissaoSituacao.Erro).ToList();
                // The lot lookup must give at most one other transmission, because its idsessao is
                // the receipt used for the query. Two rows would leave it unclear which receipt to
                // poll.
                if (gnreTransmissao_list.Count > 1)
                    throw new Exception($"Há mais de uma GNRE vinculada ao lote {documentoEletronicoLote.NumeroLote}. Contate o administrador do sistema.");

                // Stays null when the lookup finds no transmission, which leads to a send.
                Gnre_Transmissao gnreTransmissao = null;
                if (gnreTransmissao_list.Count > 0) {
                    gnreTransmissao = gnreTransmissao_list.FirstOrDefault();
                    if (gnreTransmissao == null)
                        throw new Exception($"Ocorreu um erro inesperado ao obter a GNRE vinculada ao lote {documentoEletronicoLote.NumeroLote}. Contate o administrador do sistema.");
                }

                // Only a transmission in EmProcessamento or Enviada is queried by its receipt.
                // Every other case, whether there is no transmission or one with another Situacao,
                // goes to EnviarDados.
                if (gnreTransmissao != null && (gnreTransmissao.Situacao == (int)GnreTransmissaoSituacao.EmProcessamento || gnreTransmissao.Situacao == (int)GnreTransmissaoSituacao.Enviada)) {
                    ret = ConsultarDados(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnreTransmissao, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);
                } else {
                    ret = EnviarDados(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);

                    // After a successful send, the method calls itself again.
                    // RegistraTransmissaoGNRE has just inserted an Enviada transmission for the
                    // same lot, so the second pass goes to ConsultarDados, and its result replaces
                    // the send result that is returned.
                    if (ret.sucesso) {
                        // Blocks the calling thread for the full 30 000 ms before the query.
                        System.Threading.Thread.Sleep(30000);
                        ret = ProcessarLote(documentoEletronicoLote, documentoEletronicoLote_Documento, conhecimento, gnre_Parametrizacao, gnre_Parametrizacao_Grupo_Empresa);
                    }
                }
            }
            catch (Exception e) { ret = new RetornoWSDrateVio(e); }
            return ret;
        }

        /// <summary>
        /// Queries the state for the result of the lot whose receipt is stored in
        /// gnre_transmissao.idsessao. The processing code leads to one of three outcomes: 402
        /// finishes the lot, 400 and 401 leave it waiting, and any other code marks it as an error.
        /// Each outcome writes under a transaction, and any exception, including one rethrown after
        /// a rollback, ends in the outer catch as a failed result.
        /// </summary>
        internal RetornoWSDrateVio ConsultarDados(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, DrateVio.Virtual.Types.Conhecimento conhecimento, Gnre_Transmissao gnre_transmissao, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa) {
            var ret = new RetornoWSDrateVio();
            ret.sucesso = false;

            try {
                var consLoteGNRE = new TConsLote_GNRE();
                consLoteGNRE.ambiente = TConsLote_GNREAmbiente.Item1;
                // The receipt saved by RegistraTransmissaoGNRE as idsessao tells the service which
                // lot to report on.
                consLoteGNRE.numeroRecibo = gnre_transmissao.idsessao;

                // The request is serialized through a UTF-8 MemoryStream and its text is loaded
                // into an XmlDocument, because the client call takes an XML element.
                var mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(TConsLote_GNRE));
                var finalProduto = new MemoryStream();
                var mywriter = new StreamWriter(finalProduto, System.Text.Encoding.UTF8);
                var docXMLproduto = new XmlDocument();

                mySerializer.Serialize(mywriter, consLoteGNRE);
                // Rewinds the stream so the reader starts at the serialized text rather than at
                // its end.
                finalProduto.Seek(0, SeekOrigin.Begin);
                var reader = new StreamReader(finalProduto, System.Text.Encoding.UTF8);
                docXMLproduto.LoadXml(reader.ReadToEnd());

                // The proxy comes from Configuracao, so Configuracao must already be loaded when
                // this method is called directly.
                var gnreConsulta = new GnreResultadoLote()
                {
                    Proxy = DrateVio.Virtual.Util.Helpers.Network.CreateWebProxy(this.Configuracao.Proxy)
                };
                
                // The client certificate is found by the serial stored in Configuracao and
                // attached to the request.
                var certificado = Virtual.Util.CertificadoDigital.GetCertificado(this.Configuracao.SerialCertificadoDigital);
                gnreConsulta.ClientCertificates.Add(certificado);
                gnreConsulta.gnreCabecMsgValue = new WS.GNRE.PE.CONSULTA.gnreCabecMsg() { versaoDados = "1.00" };

                // Gnre.ConvertNode turns the returned XML node into the typed result whose
                // situacaoProcess and resultado are read below.
                TResultLote_GNRE tResultLote_GNRE = Gnre.ConvertNode<TResultLote_GNRE>(gnreConsulta.consultar(docXMLproduto.DocumentElement));

                // Code 402 takes the lot to Processado. The transmission, the lot, the result rows
                // and the payable are written together, so a failure in any of them leaves none of
                // them stored.
                if (tResultLote_GNRE.situacaoProcess.codigo == "402") {
                    // A transaction is begun only when none is open. The commit and rollback below
                    // then act on whatever transaction the connection holds, including one the
                    // caller opened.
                    if (!conexao.InTransaction)
                        conexao.BeginTransaction();
                    try {
                        gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Processada;
                        new Virtual.BLL.Dratevioi.Gnre_Transmissao(this.conexao).Update(gnre_transmissao);
                        documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Processado;
                        // The response code must be numeric. int.Parse throws on anything else,
                        // and the outer catch turns that into a failed RetornoWSDrateVio after the
                        // rollback.
                        documentoEletronicoLote.CodigoStatusResposta = int.Parse(tResultLote_GNRE.situacaoProcess.codigo);
                        documentoEletronicoLote.DescricaoStatusResposta = tResultLote_GNRE.situacaoProcess.descricao;
                        documentoEletronicoLote.DtResposta = DateTime.Now;
                        new Virtual.BLL.DocumentoEletronicoLote(conexao).Update(documentoEletronicoLote);
                        // Guide and error rows from the fixed-width result text are stored inside
                        // the same transaction.
                        ProcessaResultadoLote(tResultLote_GNRE.resultado, gnre_transmissao, documentoEletronicoLote, conhecimento);
                        // Creates the payable entry for this transmission. A reported error is
                        // rethrown, so the whole 402 write is rolled back.
                        var fncGeraContaapagarGnre = new Virtual.BLL.Dratevioi.Gnre_Transmissao(conexao).GeraFinanceiro(gnre_transmissao.id, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
                        if (fncGeraContaapagarGnre.Erro)
                            throw new Exception(fncGeraContaapagarGnre.Mensagem);

                        if (conexao.InTransaction)
                            conexao.CommitTransaction();

                        ret = new RetornoWSDrateVio() { sucesso = true, mensagem = "" };
                        return ret;
                    } catch {
                        if (conexao.InTransaction)
                            conexao.RollbackTransaction();
                        throw;
                    }
                } else if (tResultLote_GNRE.situacaoProcess.codigo == "401" || tResultLote_GNRE.situacaoProcess.codigo == "400") {
                    if (!conexao.InTransaction)
                        conexao.BeginTransaction();
                    try {
                        gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Enviada;
                        new Virtual.BLL.Dratevioi.Gnre_Transmissao(this.conexao).Update(gnre_transmissao);
                        // Rows already present in a partial result are stored here as well.
                        ProcessaResultadoLote(tResultLote_GNRE.resultado, gnre_transmissao, documentoEletronicoLote, conhecimento);
                        if (conexao.InTransaction)
                            conexao.CommitTransaction();

                        ret = new RetornoWSDrateVio() { sucesso = true, mensagem = tResultLote_GNRE.situacaoProcess.descricao };
                        return ret;
                    } catch {
                        if (conexao.InTransaction)
                            conexao.RollbackTransaction();
                        throw;
                    }
                } else {
                    // Any other code moves the transmission to 2 and the lot to 5 and commits, yet
                    // the call reports failure. The next ProcessarLote leaves that transmission out
                    // and sends the lot again instead of querying.
                    if (!conexao.InTransaction)
                        conexao.BeginTransaction();
                    try {
                        // The Erro state takes this transmission out of the next lot lookup.
                        gnre_transmissao.Situacao = (int)GnreTransmissaoSituacao.Erro;
                        new Virtual.BLL.Dratevioi.Gnre_Transmissao(this.conexao).Update(gnre_transmissao);

                        documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro;
                        // As in the 402 branch, a non-numeric code makes int.Parse throw, which
                        // rolls back the Erro updates and returns a failed result.
                        documentoEletronicoLote.CodigoStatusResposta = int.Parse(tResultLote_GNRE.situacaoProcess.codigo);
                        documentoEletronicoLote.DescricaoStatusResposta = tResultLote_GNRE.situacaoProcess.descricao;
                        documentoEletronicoLote.DtResposta = DateTime.Now;
                        new Virtual.BLL.DocumentoEletronicoLote(conexao).Update(documentoEletronicoLote);

                        // Any rejection lines in the result are stored with the error state, under
                        // the same commit.
                        ProcessaResultadoLote(tResultLote_GNRE.resultado, gnre_transmissao, documentoEletronicoLote, conhecimento);

                        if (conexao.InTransaction)
                            conexao.CommitTransaction();

                        // Reports failure with the state's description even though the error state
                        // has been committed.
                        ret = new RetornoWSDrateVio() { sucesso = false, mensagem = tResultLote_GNRE.situacaoProcess.descricao };
                        return ret;
                    } catch {
                        if (conexao.InTransaction)
                            conexao.RollbackTransaction();
                        throw;
                    }
                }
            } catch (Exception e) {
                // Wraps the exception, including any rethrown after a rollback, into the returned
                // failure.
                ret = new RetornoWSDrateVio(e);
            }
            return ret;
        }

        /// <summary>
        /// Reads the result text line by line, and the first character of each line gives the
        /// record type. Type 1 lines become guides and type 2 lines become rejection messages;
        /// types 0 and 9 and any other type are skipped. A null resultado makes the StringReader
        /// constructor throw, and an empty line makes Substring(0, 1) throw; either exception rolls
        /// back the caller's transaction.
        /// </summary>
        private void ProcessaResultadoLote(string resultado, Gnre_Transmissao gnre_transmissao, DocumentoEletronicoLote documentoEletronicoLote, DrateVio.Virtual.Types.Conhecimento conhecimento) {
            using (System.IO.StringReader sr = new System.IO.StringReader(resultado)) {
                string linha = sr.ReadLine();
                while (linha != null) {
                    switch (linha.Substring(0, 1)) {
                        case "0":
                            break;
                        case "1":
                            ProcessaGuia(linha, gnre_transmissao, documentoEletronicoLote, conhecimento);
                            break;
                        case "2":
                            ProcessaErroTransmissao(linha, gnre_transmissao, documentoEletronicoLote, conhecimento);
                            break;
                        case "9":
                            break;
                        default:
                            break;

                    }
                    // Moves to the next line; ReadLine returns null at the end of the text, which
                    // ends the loop.
                    linha = sr.ReadLine();
                }
            }
        }

        /// <summary>
        /// Builds one return message from fixed-width columns: 30 characters of complementary field
        /// from index 5, a three-character code from index 35 and 100 characters of message from
        /// index 38. The line must therefore be at least 138 characters long, or Substring throws.
        /// </summary>
        private void ProcessaErroTransmissao(string linha, Gnre_Transmissao gnre_transmissao, DocumentoEletronicoLote documentoEletronicoLote, DrateVio.Virtual.Types.Conhecimento conhecimento) {
            var gnre_Transmissao_Retorno = new Gnre_Transmissao_Retorno();
            var campoComplementar = linha.Substring(5, 30);
            var codigoRetorno = linha.Substring(35, 3);
            var mensagemRetorno = linha.Substring(38, 100);
            // The trimmed complement and message are joined with " - " and cut to 100 characters.
            // For example, a complement "C1" padded to 30 and a message "Invalid value" padded to
            // 100 give "C1 - Invalid value". An empty complement still leaves the leading " - ".
            mensagemRetorno = campoComplementar.Trim() + " - " + mensagemRetorno.Trim();
            if (mensagemRetorno.Length > 100)
                mensagemRetorno = mensagemRetorno.Substring(0, 100);

            // The three-character code must parse as a number, or the insert is never reached.
            gnre_Transmissao_Retorno.CodigoMensagem = long.Parse(codigoRetorno);
            gnre_Transmissao_Retorno.DescricaoMensagem = mensagemRetorno;
            gnre_Transmissao_Retorno.DtRetorno = DateTime.Now;
            gnre_Transmissao_Retorno.IdTransmissao = gnre_transmissao.id;

            // Grupo and Empresa come from the transmission, while Filial and Unidade come from the
            // conhecimento.
            new Virtual.BLL.Dratevioi.Gnre_Transmissao_Retorno(conexao).Insert(gnre_Transmissao_Retorno, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
        }

        /// <summary>
        /// Builds one guide row from fixed-width columns. The line must reach index 1069, the end
        /// of the 44-character barcode that starts at 1026, or Substring throws.
        /// </summary>
        private void ProcessaGuia(string linha, Gnre_Transmissao gnre_transmissao, DocumentoEletronicoLote documentoEletronicoLote, DrateVio.Virtual.Types.Conhecimento conhecimento) {
            var guia = new Gnre_Transmissao_Guia();

            var clocal_pagamento = linha.Substring(1026, 44);
            // With a blank barcode nothing is stored for this line.
            if (!string.IsNullOrWhiteSpace(clocal_pagamento)) {
                guia.CodigoBarras = clocal_pagamento;
                // The payment date is eight characters at index 892 in ddMMyyyy order: characters
                // 4–7 give the year, 2–3 the month and 0–1 the day. Non-digits or an impossible
                // date make the parse or the DateTime constructor throw.
                var dpagamento = linha.Substring(892, 8);
                var dtpagamento = new DateTime(int.Parse(dpagamento.Substring(4, 4)), int.Parse(dpagamento.Substring(2, 2)), int.Parse(dpagamento.Substring(0, 2)));
                guia.DTPagamento = dtpagamento;
                guia.IdTransmissao = gnre_transmissao.id;
                // The three amounts are each 15 characters long: ValorMora at 948, ValorMulta at
                // 963 and ValorPrincipal at 918.
                var nvl_atu_monetaria = linha.Substring(948, 15);
                // Each amount has 15 digits with two implied decimals, and a comma is inserted
                // before the last two. For example, "000000000123456" becomes "0000000001234,56",
                // read with the pt-BR culture as 1234.56.
                nvl_atu_monetaria = nvl_atu_monetaria.Substring(0, 13) + "," + nvl_atu_monetaria.Substring(13, 2);
                guia.ValorMora = decimal.Parse(nvl_atu_monetaria, new System.Globalization.CultureInfo("pt-BR"));
                var vlr_multa = linha.Substring(963, 15);
                vlr_multa = vlr_multa.Substring(0, 13) + "," + vlr_multa.Substring(13, 2);
                guia.ValorMulta = decimal.Parse(vlr_multa, new System.Globalization.CultureInfo("pt-BR"));
                var vlr_principal = linha.Substring(918, 15);
                vlr_principal = vlr_principal.Substring(0, 13) + "," + vlr_principal.Substring(13, 2);
                guia.ValorPrincipal = decimal.Parse(vlr_principal, new System.Globalization.CultureInfo("pt-BR"));
                // NumeroLote must have a value, because .Value throws otherwise.
                guia.NumeroControle = (int)gnre_transmissao.NumeroLote.Value;
                // The total is the sum of the three amounts, each taken as 0 when null. For
                // example, 1234.56 + 10.00 + 5.50 gives 1250.06.
                guia.ValorTotal = guia.ValorMora.GetValueOrDefault() + guia.ValorMulta.GetValueOrDefault() + guia.ValorPrincipal.GetValueOrDefault();
                // The id comes from the BLL sequence before the insert, and the insert runs inside
                // the caller's transaction.
                guia.id = new Virtual.BLL.Dratevioi.Gnre_Transmissao_Guia(conexao).GeraSequencia();
                guia.DtInc = DateTime.Now;
                new Virtual.BLL.Dratevioi.Gnre_Transmissao_Guia(conexao).Insert(guia, documentoEletronicoLote.Usuario, gnre_transmissao.Grupo, gnre_transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);
            }
        }

        /// <summary>
        /// Builds one guide for receita 100030 from the conhecimento and the state's configuration,
        /// sends it as a lot of one, and registers the receipt when the reception code is 100. It
        /// has no catch of its own, so exceptions reach ProcessarLote, which turns them into a
        /// failed result.
        /// </summary>
        internal RetornoWSDrateVio EnviarDados(DocumentoEletronicoLote documentoEletronicoLote, DocumentoEletronicoLote_Documento documentoEletronicoLote_Documento, DrateVio.Virtual.Types.Conhecimento conhecimento, Gnre_Parametrizacao gnre_Parametrizacao, Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa) {
            var ret = new RetornoWSDrateVio();
            ret.sucesso = false;

            // Must run before the per-UF handlers, which read this property.
            Conhecimento = conhecimento;

            Virtual.Types.Cadastro cadastroDestinatario = null;
            Virtual.Types.Cadastro cadastroEmitenteCTE = null;

            Virtual.Types.Cidade_IBGE cidade_IBGE = null;
            TLote_GNRE tLote_GNRE = null;
            TLote_GNRETDadosGNRE gnreTransmissao = null;
            TConfigUf config = null;
            TUf uf;
            TConfigUfReceita configUfReceita = null;
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            TMes mes;
            var gnres = new List<TLote_GNRETDadosGNRE>();
            var campoExtraList = new List<TLote_GNRETDadosGNRECampoExtra>();

            // The issuer's record, found by the document's CNPJ/CPF, supplies the emitter's name,
            // address, city, UF and CEP below.
            cadastroEmitenteCTE = new Virtual.BLL.Cadastro(conexao).Select(documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento);
            // A missing record shows up as a null or blank Codigo.
            if (cadastroEmitenteCTE.Codigo == null || cadastroEmitenteCTE.Codigo.Trim() == "")
                throw new Exception("Não foi possível localizar o cadastro do CNPJ/CPF " + documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento);

            tLote_GNRE = new TLote_GNRE();
            gnres = new List<TLote_GNRETDadosGNRE>();
            gnreTransmissao = new TLote_GNRETDadosGNRE();
            gnreTransmissao.c02_receita = "100030"; //100030 - ICMS INTERESTADUAL - NORMAL

            // Consultar Configurações da UF para vericar se necessita do campo c01.
            config = ConsultarConfigUF(conhecimento.UfColeta.ToUpper());
            // ConsultarConfigUF returns null when the UF text is not a TUf member name.
            if (config == null)
                throw new Exception("Não foi possível obter as configurações do estado informado.");
            // Only code 450 counts as a usable configuration. Any other code stops the send with
            // the state's code and description.
            if (config.situacaoConsulta.codigo != "450")
                throw new Exception("Erro ao consultar Configuração da UF: " + config.situacaoConsulta.codigo + " - " + config.situacaoConsulta.descricao); ;

            // Parsed again here, ignoring case, to get the UF value used for c01, the handler
            // choice and c28.
            if (!Enum.TryParse(conhecimento.UfColeta.ToUpper(), true, out uf))
                throw new Exception("Não foi possível identificar a UF de Coleta do CTE");

            // In the state's flags, S is the value that triggers filling a field. Every exige*
            // check below follows the same rule.
            if (config.exigeUfFavorecida.Value == TSimNao.S)
                gnreTransmissao.c01_UfFavorecida = uf;

            // Collects the extra fields returned by the per-UF handlers; they go into c39 only
            // when at least one was produced.
            campoExtraList = new List<TLote_GNRETDadosGNRECampoExtra>();
            if (config.exigeReceita.Value == TSimNao.S) {
                // Only the configuration entry for receita 100030 is used. When there is none,
                // every receita-dependent field below is left out, but c06, c10 and c42 are still
                // filled.
                configUfReceita = config.receitas.Where(r => r.codigo == "100030").FirstOrDefault();
                if (configUfReceita != null) {
                    // Only MT has a detailing list, so for any other UF c25 stays null even when
                    // the state requires it.
                    if (configUfReceita.exigeDetalhamentoReceita.Value == TSimNao.S)
                        gnreTransmissao.c25_detalhamentoReceita = ProcessaDetalhamentoReceita(uf)?.FirstOrDefault()?.codigo;

                    if (configUfReceita.exigeCamposAdicionais.Value == TSimNao.S) {
                        // Each additional field is passed to the UF's handler, and a null return
                        // adds nothing.
                        foreach (var campoAdicional in configUfReceita.camposAdicionais) {
                            campoExtra = ProcessaCamposAdicionais(uf, campoAdicional, conhecimento, ref gnreTransmissao);
                            if (campoExtra != null)
                                campoExtraList.Add(campoExtra);
                        }
                    }

                    // cadastroDestinatario is always null at this point, so only the flag decides.
                    // The record loaded here is the one for conhecimento.Destinatario and fills
                    // the c34–c38 recipient fields.
                    if (configUfReceita.exigeContribuinteDestinatario == TSimNao.S && cadastroDestinatario == null) {
                        cadastroDestinatario = new Virtual.BLL.Cadastro(conexao).Select(conhecimento.Destinatario);
                        if (cadastroDestinatario == null || cadastroDestinatario.Codigo == null)
                            throw new Exception("Não foi possível obter os dados do destinatário com o código " + conhecimento.Destinatario);

                        gnreTransmissao.c34_tipoIdentificacaoDestinatario = TIdentificacao.Item1; //E9 - Evento NF-e está utilizando este padrão desde o inicio
                        gnreTransmissao.c34_tipoIdentificacaoDestinatarioSpecified = true;

                        // The inscrição estadual is sent only when it is non-blank after trimming.
                        if (!string.IsNullOrEmpty(cadastroDestinatario.InscricaoEstadual.Trim()))
                            gnreTransmissao.c36_inscricaoEstadualDestinatario = cadastroDestinatario.InscricaoEstadual.Trim();

                        gnreTransmissao.c37_razaoSocialDestinatario = cadastroDestinatario.RazaoSocial.Trim(); ;

                        // The city is looked up by country, UF and trimmed city name; with no
                        // match, c38 is left out.
                        cidade_IBGE = new Virtual.BLL.Cidade_IBGE(conexao).Select("BRA", cadastroDestinatario.Uf, cadastroDestinatario.Cidade.Trim());
                        // The seven-digit IBGE code loses its first two digits: for example,
                        // 1234567 becomes "34567".
                        if (cidade_IBGE != null && cidade_IBGE.CodigoIBGE != null)
                            gnreTransmissao.c38_municipioDestinatario = cidade_IBGE.CodigoIBGE.Value.ToString().Substring(2, 5);

                        gnreTransmissao.c35_idContribuinteDestinatario = new TLote_GNRETDadosGNREC35_idContribuinteDestinatario();
                        // The destinatário's Codigo is sent as the c35 identifier.
                        gnreTransmissao.c35_idContribuinteDestinatario.Item = cadastroDestinatario.Codigo;
                    }

                    // The emitter block comes from the issuer's record. Its identifier is tagged
                    // as CNPJ and is the document's CnpjCpfCodigoEmissorDocumento.
                    if (configUfReceita.exigeContribuinteEmitente == TSimNao.S) {
                        if (gnreTransmissao.c03_idContribuinteEmitente == null)
                            gnreTransmissao.c03_idContribuinteEmitente = new TLote_GNRETDadosGNREC03_idContribuinteEmitente();
                        gnreTransmissao.c03_idContribuinteEmitente.ItemElementName = ItemChoiceType.CNPJ;
                        gnreTransmissao.c03_idContribuinteEmitente.Item = documentoEletronicoLote_Documento.CnpjCpfCodigoEmissorDocumento;
                        gnreTransmissao.c27_tipoIdentificacaoEmitente = TIdentificacao.Item1; //E9 - Evento NF-e está utilizando este padrão desde o inicio
                        gnreTransmissao.c27_tipoIdentificacaoEmitenteSpecified = true;
                        gnreTransmissao.c16_razaoSocialEmitente = cadastroEmitenteCTE.RazaoSocial;
                        gnreTransmissao.c18_enderecoEmitente = cadastroEmitenteCTE.Endereco;
                        cidade_IBGE = new Virtual.BLL.Cidade_IBGE(conexao).Select("BRA", cadastroEmitenteCTE.Uf, cadastroEmitenteCTE.Cidade.Trim());
                        // Uses the same two-digit cut as c38, for example 1234567 to "34567".
                        if (cidade_IBGE != null && cidade_IBGE.CodigoIBGE != null)
                            gnreTransmissao.c19_municipioEmitente = cidade_IBGE.CodigoIBGE.Value.ToString().Substring(2, 5);
                        TUf ufEnderecoEmitente;
                        Enum.TryParse(cadastroEmitenteCTE.Uf, true, out ufEnderecoEmitente);
                        gnreTransmissao.c20_ufEnderecoEmitente = ufEnderecoEmitente;
                        gnreTransmissao.c20_ufEnderecoEmitenteSpecified = true;
                        // The CEP is sent only when present, written as its numeric value in text.
                        if (cadastroEmitenteCTE.Cep != null)
                            gnreTransmissao.c21_cepEmitente = cadastroEmitenteCTE.Cep.GetValueOrDefault().ToString();
                    }

                    // Payment and due dates both come from Gnre.CalculaVencimentoGnre and are
                    // written as yyyy-MM-dd.
                    if (configUfReceita.exigeDataPagamento.Value == TSimNao.S)
                        gnreTransmissao.c33_dataPagamento = Gnre.CalculaVencimentoGnre(gnre_Parametrizacao_Grupo_Empresa).ToString("yyyy-MM-dd");

                    if (configUfReceita.exigeDataVencimento.Value == TSimNao.S)
                        gnreTransmissao.c14_dataVencimento = Gnre.CalculaVencimentoGnre(gnre_Parametrizacao_Grupo_Empresa).ToString("yyyy-MM-dd");

                    // The document number is the conhecimento's own. Its type code is "10" for SC
                    // and TO and "07" for every other UF.
                    if (configUfReceita.exigeDocumentoOrigem.Value == TSimNao.S) {
                        gnreTransmissao.c04_docOrigem = conhecimento.Numero.ToString();
                        if (uf == TUf.SC || uf == TUf.TO)
                            gnreTransmissao.c28_tipoDocOrigem = "10";
                        else
                            gnreTransmissao.c28_tipoDocOrigem = "07";
                    }

                    // The reference period is always set in this block, whether or not the state
                    // asks for it: period Item0, with year and month taken from the emission date.
                    if (gnreTransmissao.c05_referencia == null)
                        gnreTransmissao.c05_referencia = new TLote_GNRETDadosGNREC05_referencia();
                    gnreTransmissao.c05_referencia.periodo = TLote_GNRETDadosGNREC05_referenciaPeriodo.Item0;
                    gnreTransmissao.c05_referencia.periodoSpecified = true;
                    var mesAno = gnreTransmissao.c05_referencia;
                    // DtEmissao must have a value, because .Value throws otherwise.
                    mesAno.ano = conhecimento.DtEmissao.Value.Year.ToString();
                    // The month (1–12) maps to TMes, whose first member (Item01) is 0.
                    mes = (TMes)(conhecimento.DtEmissao.Value.Month - 1);
                    gnreTransmissao.c05_referencia.mes = mes;
                    gnreTransmissao.c05_referencia.mesSpecified = true;

                    // The product code comes from Gnre.GetCodigoProdutoSefaz using the
                    // parametrization and the conhecimento.
                    if (configUfReceita.exigeProduto.Value == TSimNao.S)
                        gnreTransmissao.c26_produto = Gnre.GetCodigoProdutoSefaz(conexao, gnre_Parametrizacao, conhecimento).ToString();
                }
            }

            if (campoExtraList.Count > 0)
                gnreTransmissao.c39_camposExtras = campoExtraList.ToArray();

            // The principal is the ICMS for the other UF with two decimals and a dot separator
            // whatever the current culture. For example, 1234.5 gives "1234,50" under pt-BR, and
            // the Replace turns it into "1234.50". ValorICMSOutraUF must have a value.
            gnreTransmissao.c06_valorPrincipal = conhecimento.ValorICMSOutraUF.Value.ToString("#0.00").Replace(",", ".");

            // The total equals the principal; no interest or fine is added when sending.
            gnreTransmissao.c10_valorTotal = gnreTransmissao.c06_valorPrincipal;

            // The lot number is sent in c42 as the guide's identifier.
            gnreTransmissao.c42_identificadorGuia = documentoEletronicoLote.NumeroLote.ToString();
            // The lot always holds exactly this one guide.
            gnres.Add(gnreTransmissao);
            tLote_GNRE.guias = gnres.ToArray();

            // The same serialize, rewind and load sequence as in ConsultarDados produces the XML
            // element the reception client takes.
            var mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(TLote_GNRE));
            var finalProduto = new MemoryStream();
            var mywriter = new StreamWriter(finalProduto, System.Text.Encoding.UTF8);
            var docXMLproduto = new XmlDocument();

            mySerializer.Serialize(mywriter, tLote_GNRE);
            finalProduto.Seek(0, SeekOrigin.Begin);
            var reader = new StreamReader(finalProduto, System.Text.Encoding.UTF8);
            docXMLproduto.LoadXml(reader.ReadToEnd());

            // The send uses the reception client, with the same proxy, certificate source and
            // header version as the query.
            var gnreProcessar = new GnreLoteRecepcao()
            {
                Proxy = DrateVio.Virtual.Util.Helpers.Network.CreateWebProxy(this.Configuracao.Proxy)
            };
            var certificado = Virtual.Util.CertificadoDigital.GetCertificado(this.Configuracao.SerialCertificadoDigital);
            gnreProcessar.ClientCertificates.Add(certificado);
            gnreProcessar.gnreCabecMsgValue = new WS.GNRE.PE.ENVIO.gnreCabecMsg() { versaoDados = "1.00" };

            // ConvertNode turns the service's answer into the reception result, whose
            // situacaoRecepcao decides the next step.
            TRetLote_GNRE tRetLote_GNRE = Gnre.ConvertNode<TRetLote_GNRE>(gnreProcessar.processar(docXMLproduto.DocumentElement));

            // Only code 100 records a transmission. Any other code marks the lot as an error
            // without a transaction and without a transmission row, so the next ProcessarLote
            // finds none and sends again.
            if (tRetLote_GNRE.situacaoRecepcao.codigo == "100")
                ret = RegistraTransmissaoGNRE(documentoEletronicoLote, conhecimento, tRetLote_GNRE);
            else {
                documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Erro;
                // The reception code must be numeric, or int.Parse throws before the update.
                documentoEletronicoLote.CodigoStatusEnvio = int.Parse(tRetLote_GNRE.situacaoRecepcao.codigo);
                documentoEletronicoLote.DescricaoStatusEnvio = tRetLote_GNRE.situacaoRecepcao.descricao;
                documentoEletronicoLote.DtEnvio = DateTime.Now;
                new Virtual.BLL.DocumentoEletronicoLote(conexao).Update(documentoEletronicoLote);
                ret = new RetornoWSDrateVio() { sucesso = false, mensagem = tRetLote_GNRE.situacaoRecepcao.descricao };
            }

            return ret;
        }

        /// <summary>
        /// Returns the detailing list for the UF. Only MT has one; every other UF gets null.
        /// </summary>
        private TConfigUfReceitaDetalhamentoReceita[] ProcessaDetalhamentoReceita(TUf ufColeta) {
            if (ufColeta == TUf.MT) {
                return ProcessaDetalhamentoReceitaMT();
            }
            return null;
        }

        /// <summary>
        /// Builds a fixed one-item list, and EnviarDados uses the first item's codigo for c25.
        /// </summary>
        private TConfigUfReceitaDetalhamentoReceita[] ProcessaDetalhamentoReceitaMT() {
            var lst = new List<TConfigUfReceitaDetalhamentoReceita>();
            var detalhamento = new TConfigUfReceitaDetalhamentoReceita();
            detalhamento.codigo = "000024";
            detalhamento.descricao = "3816 - ICMS TRANSP SUBSTITUICAO TRIBUTARIA";
            lst.Add(detalhamento);

            return lst.ToArray();
        }


        /// <summary>
        /// Chooses the handler by UF. A UF without a case, such as MT or PE, yields null and adds
        /// no extra field.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionais(TUf ufColeta, TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            switch (ufColeta) {
                case TUf.AC:
                    return ProcessaCamposAdicionaisAC(campoAdicional, conhecimento, ref guia);
                case TUf.AL:
                    return ProcessaCamposAdicionaisAL(campoAdicional, conhecimento, ref guia);
                case TUf.AM:
                    return ProcessaCamposAdicionaisAM(campoAdicional, conhecimento, ref guia);
                case TUf.AP:
                    return ProcessaCamposAdicionaisAP(campoAdicional, conhecimento, ref guia);
                case TUf.BA:
                    return ProcessaCamposAdicionaisBA(campoAdicional, conhecimento, ref guia);
                case TUf.CE:
                    return ProcessaCamposAdicionaisCE(campoAdicional, conhecimento, ref guia);
                case TUf.GO:
                    return ProcessaCamposAdicionaisGO(campoAdicional, conhecimento, ref guia);
                case TUf.MA:
                    return ProcessaCamposAdicionaisMA(campoAdicional, conhecimento, ref guia);
                case TUf.MG:
                    return ProcessaCamposAdicionaisMG(campoAdicional, conhecimento, ref guia);
                case TUf.MS:
                    return ProcessaCamposAdicionaisMS(campoAdicional, conhecimento, ref guia);
                case TUf.PA:
                    return ProcessaCamposAdicionaisPA(campoAdicional, conhecimento, ref guia);
                case TUf.PB:
                    return ProcessaCamposAdicionaisPB(campoAdicional, conhecimento, ref guia);
                case TUf.RN:
                    return ProcessaCamposAdicionaisRN(campoAdicional, conhecimento, ref guia);
                case TUf.RO:
                    return ProcessaCamposAdicionaisRO(campoAdicional, conhecimento, ref guia);
                case TUf.RR:
                    return ProcessaCamposAdicionaisRR(campoAdicional, conhecimento, ref guia);
                case TUf.RS:
                    return ProcessaCamposAdicionaisRS(campoAdicional, conhecimento, ref guia);
                case TUf.SE:
                    return ProcessaCamposAdicionaisSE(campoAdicional, conhecimento, ref guia);
                case TUf.TO:
                    return ProcessaCamposAdicionaisTO(campoAdicional, conhecimento, ref guia);

            }
            return null;
        }

        /// <summary>
        /// Acre: code 24 sends the sender's name, loaded through CarregaRemetente; code 25 sends
        /// the sender code stored in the conhecimento; code 26 sends the conhecimento number. The
        /// first two throw when their value is blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisAC(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            // A handler fills a field only when the configuration marks it with obrigatorio S.
            // Codes it does not recognise give null.
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 24) {
                    // Loads and caches the sender, throwing when none is found, before its name is
                    // checked.
                    CarregaRemetente();
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 24;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    if (string.IsNullOrEmpty(Remetente?.RazaoSocial?.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Acre exige a Razão Social do Remetente, porém, não foi possível localizar a Razão Social do Remente do Conhecimento Nr. {Conhecimento.Numero}.");

                    campoExtra.valor = Remetente.RazaoSocial;
                } else if (campoAdicional.codigo.Value == 25) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 25;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    if (string.IsNullOrEmpty(Conhecimento?.Remetente?.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Acre exige o CNPJ do Remetente, porém, não foi possível localizar o CNPJ do Remetente do Conhecimento Nr. {Conhecimento.Numero}.");

                    campoExtra.valor = conhecimento.Remetente;
                } else if (campoAdicional.codigo.Value == 26) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 26;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.Numero.ToString();
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Alagoas: code 65 is sent with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisAL(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 65) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 65;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Amazonas: code 14 requires a last manifesto to exist but sends an empty value. Code 95
        /// sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisAM(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 14) {
                    // Called for its check: it throws when the conhecimento has no manifesto.
                    CarregaManifesto();
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 14;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                } else if (campoAdicional.codigo.Value == 95) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Amazonas exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 95;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Amapá: code 103 sends the CT-e access key and throws when the key is blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisAP(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 103) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Amapá exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 103;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Bahia: code 81 sends the conhecimento number as text.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisBA(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 81) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 81;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.Numero.ToString();
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Ceará: code 104 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisCE(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 104) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Ceará exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 104;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Goiás: code 102 sends the CT-e access key and throws when it is blank; codes 10 and 60
        /// are sent with empty values.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisGO(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 102) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Ceará exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 102;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                } else if (campoAdicional.codigo.Value == 10) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 10;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                } else if (campoAdicional.codigo.Value == 60) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 60;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Maranhão: code 93 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisMA(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 93) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Maranhão exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 93;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Minas Gerais: code 45 is sent with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisMG(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 45) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 45;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Mato Grosso do Sul: code 88 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisMS(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 88) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Mato Grosso do Sul exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 88;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Pará: code 100 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisPA(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 100) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Pará exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 100;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Paraíba: code 99 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisPB(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 99) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado da Paraíba exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 99;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Rio Grande do Norte: code 61 is sent with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisRN(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 61) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 61;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Rondônia: code 89 sends the CT-e access key, which must not be blank.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisRO(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 89) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Rondônia exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 89;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Roraima: code 36 sends the CT-e access key, which must not be blank; code 71 is sent
        /// with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisRR(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 36) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado de Roraima exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 36;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                } else if (campoAdicional.codigo.Value == 71) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 71;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Rio Grande do Sul: code 74 sends the CT-e access key, which must not be blank; code 62
        /// is sent with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisRS(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 74) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado do Rio Grande do Sul exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 74;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                } else if (campoAdicional.codigo.Value == 62) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 62;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Sergipe: code 78 sends the CT-e access key, which must not be blank; code 73 is sent
        /// with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisSE(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 78) {
                    if (string.IsNullOrEmpty(conhecimento.ChaveAcessoCTe.Trim()))
                        throw new Exception($"A emissão de GNRE no estado de Sergipe do Sul exige a chave de acesso de CTE, porém o Conhecimento Nr {Conhecimento.Numero}, não possui chave de acesso.");

                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 78;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = conhecimento.ChaveAcessoCTe;
                } else if (campoAdicional.codigo.Value == 73) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 73;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// Tocantins: code 72 is sent with an empty value.
        /// </summary>
        private TLote_GNRETDadosGNRECampoExtra ProcessaCamposAdicionaisTO(TConfigUfReceitaCampoAdicional campoAdicional, DrateVio.Virtual.Types.Conhecimento conhecimento, ref TLote_GNRETDadosGNRE guia) {
            TLote_GNRETDadosGNRECampoExtra campoExtra = null;
            if (campoAdicional.obrigatorio == TSimNao.S) {
                if (campoAdicional.codigo.Value == 72) {
                    campoExtra = new TLote_GNRETDadosGNRECampoExtra();
                    campoExtra.codigo = 72;
                    campoExtra.tipo = campoAdicional.tipo.Value;
                    campoExtra.valor = "";
                }
            }
            return campoExtra;
        }

        /// <summary>
        /// On the first call, loads the sender record by Conhecimento.Remetente and keeps it. It
        /// throws when there is no record or no Codigo, so callers can use Remetente afterwards.
        /// Conhecimento must be set first.
        /// </summary>
        public void CarregaRemetente() {
            if (Remetente == null)
                this.Remetente = new DrateVio.Virtual.BLL.Cadastro(conexao).Select(this.Conhecimento.Remetente);

            if (this.Remetente == null || this.Remetente.Codigo == null)
                throw new Exception("Não foi possível obter os dados do rementete com o código " + this.Conhecimento.Remetente);
        }

        /// <summary>
        /// On the first call, loads the last manifesto for the conhecimento's Grupo, Empresa,
        /// Filial, Unidade, DiferenciadorNumero, Serie and Numero, and keeps it. It throws when
        /// none exists.
        /// </summary>
        public void CarregaManifesto() {
            if (Manifesto == null)
                this.Manifesto = new DrateVio.Virtual.BLL.Manifesto(conexao).SelectLastByConhecimento(this.Conhecimento.Grupo, this.Conhecimento.Empresa, this.Conhecimento.Filial, this.Conhecimento.Unidade, this.Conhecimento.DiferenciadorNumero, this.Conhecimento.Serie, this.Conhecimento.Numero);

            if (this.Manifesto == null)
                throw new Exception(string.Format("Não foi possível obter o último manifesto do conhecimento {0}", this.Conhecimento.Numero));
        }

        /// <summary>
        /// Asks the state configuration service which fields receita 100030 needs for the UF. It
        /// returns null when the text is not an exact TUf member name; this parse is
        /// case-sensitive, and EnviarDados passes the UF upper-cased.
        /// </summary>
        public TConfigUf ConsultarConfigUF(string uf) {
            TUf ufColeta;
            if (Enum.TryParse<TUf>(uf, out ufColeta)) {
                var tconsultaConfigUf = new TConsultaConfigUf();
                tconsultaConfigUf.ambiente = TConsultaConfigUfAmbiente.Item1;
                tconsultaConfigUf.receita = new TConsultaConfigUfReceita() { Value = "100030" };
                tconsultaConfigUf.uf = ufColeta;

                var mySerializer = new System.Xml.Serialization.XmlSerializer(typeof(TConsultaConfigUf));
                var finalProduto = new MemoryStream();
                var mywriter = new StreamWriter(finalProduto, System.Text.Encoding.UTF8);
                var docXMLproduto = new XmlDocument();

                mySerializer.Serialize(mywriter, tconsultaConfigUf);
                finalProduto.Seek(0, SeekOrigin.Begin);
                var reader = new StreamReader(finalProduto, System.Text.Encoding.UTF8);
                docXMLproduto.LoadXml(reader.ReadToEnd());

                // Uses Configuracao's certificate and proxy, so Configuracao must be loaded before
                // this public method is called.
                var certificado = Virtual.Util.CertificadoDigital.GetCertificado(this.Configuracao.SerialCertificadoDigital);
                var gnreConsulta = new GnreConfigUF() {
                    Proxy = DrateVio.Virtual.Util.Helpers.Network.CreateWebProxy(this.Configuracao.Proxy),
                    ClientCertificates = { certificado },
                    gnreCabecMsgValue = new WS.GNRE.PE.CONFIGUF.gnreCabecMsg() { versaoDados = "1.00" }
                };

                return Gnre.ConvertNode<TConfigUf>(gnreConsulta.consultar(docXMLproduto.DocumentElement));
            }
            return null;
        }

        /// <summary>
        /// Records a received lot. It inserts a transmission in Enviada state with the receipt
        /// number as idsessao, and moves the lot to Processando_Aguardando_Resposta with the send
        /// code, description, time and receipt number. Both writes share one transaction; a failure
        /// rolls back and rethrows to EnviarDados' caller.
        /// </summary>
        private RetornoWSDrateVio RegistraTransmissaoGNRE(DocumentoEletronicoLote documentoEletronicoLote, DrateVio.Virtual.Types.Conhecimento conhecimento, TRetLote_GNRE recibo) {
            if (!conexao.InTransaction)
                conexao.BeginTransaction();

            RetornoWSDrateVio ret;
            try {
                var gnre_Transmissao = new Gnre_Transmissao();
                gnre_Transmissao.CodigoRetorno = int.Parse(recibo.situacaoRecepcao.codigo);
                gnre_Transmissao.DtTransmissao = DateTime.Now;
                gnre_Transmissao.Empresa = documentoEletronicoLote.Empresa;
                gnre_Transmissao.Grupo = documentoEletronicoLote.Grupo;
                gnre_Transmissao.uf = documentoEletronicoLote.Uf;
                // This idsessao is the receipt that ConsultarDados later sends as numeroRecibo.
                gnre_Transmissao.idsessao = recibo.recibo.numero;
                gnre_Transmissao.MensagemRetorno = recibo.situacaoRecepcao.descricao;
                gnre_Transmissao.NumeroLote = documentoEletronicoLote.NumeroLote;
                gnre_Transmissao.Situacao = (int)GnreTransmissaoSituacao.Enviada;
                gnre_Transmissao.TipoDocumento = documentoEletronicoLote.TipoDocumento;
                // The id comes from the BLL sequence before the insert.
                gnre_Transmissao.id = new Virtual.BLL.Dratevioi.Gnre_Transmissao(conexao).GeraSequencia();
                gnre_Transmissao.DtInc = DateTime.Now;
                new Virtual.BLL.Dratevioi.Gnre_Transmissao(conexao).Insert(gnre_Transmissao, documentoEletronicoLote.Usuario, gnre_Transmissao.Grupo, gnre_Transmissao.Empresa, conhecimento.Filial, conhecimento.Unidade);

                documentoEletronicoLote.Situacao = (int)DocumentoEletronicoLoteSituacao.Processando_Aguardando_Resposta;
                documentoEletronicoLote.CodigoStatusEnvio = int.Parse(recibo.situacaoRecepcao.codigo);
                documentoEletronicoLote.DescricaoStatusEnvio = recibo.situacaoRecepcao.descricao;
                documentoEletronicoLote.DtEnvio = DateTime.Now;
                // NumeroReciboEntrega is set only when a receipt number came back, and that number
                // must parse as a long.
                if (recibo != null)
                    if (recibo.recibo?.numero != null)
                        documentoEletronicoLote.NumeroReciboEntrega = long.Parse(recibo.recibo.numero);
                new Virtual.BLL.DocumentoEletronicoLote(conexao).Update(documentoEletronicoLote);

                if (conexao.InTransaction)
                    conexao.CommitTransaction();

                // The receipt number is returned as idsessao as well as stored.
                ret = new RetornoWSDrateVio() { sucesso = true, idsessao = recibo.recibo.numero, mensagem = recibo.situacaoRecepcao.descricao };
            } catch {
                if (conexao.InTransaction)
                    conexao.RollbackTransaction();
                throw;
            }
            return ret;
        }
    }
}
