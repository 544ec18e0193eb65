/*
 * Sends service-invoice (NFSe) emission, cancellation and reprint requests to the Migrate InvoiCy
 * SOAP service. For each request it builds a RetornoNFSe keyed by group, company, branch, unit,
 * differentiator, series and number, and checks the document first (except on reprint). It then
 * wraps the document in an InvoiCy envelope, saves the XML to disk and records it through the BLL,
 * and transmits it with recepcao.Execute. Emission and cancellation also save the reply and pass
 * it to a ProcessaRetorno method that writes the document's new status. All steps share conexao
 * and the configuracao loaded once in the constructor. Emissao and Cancelamento overwrite
 * configuracao.AmbienteEmissao on every call, and their transmit and status steps run in one
 * transaction that is committed only when the result is Sucesso.
 */
using System;
using DrateVio.Virtual.Util;
using DrateVio.Virtual.Services.WS.NFSe.Migrate.InvoiCyRecepcao;
using System.Collections.Generic;
using DrateVio.Virtual.Types.NFSe;
using DrateVio.Virtual.Types.NFSe.Enums;
using DrateVio.Virtual.Types;
using System.Linq;
using System.Web;

namespace DrateVio.Virtual.Services.NFSe
{
    public class MIGRATE_Solicitacao
    {
        /// <summary>
        /// Every BLL call and the transaction use this one connection. Status writes made inside
        /// ProcessaRetorno* therefore join the transaction that Emissao or Cancelamento opened, and
        /// commit or roll back with it.
        /// </summary>
        DrateVio.Virtual.OpenAccess.AvaConnection conexao;
        /// <summary>
        /// Holds the service URLs, export directories, partner key and emitter CNPJ used by every
        /// request. It is loaded once, so a change to the stored configuration needs a new
        /// instance.
        /// </summary>
        Configuracao configuracao;
        /// <summary>
        /// User code passed to Cancelar when Emissao cancels a note after its file could not be
        /// generated. ProcessaRetornoNFSeEnvio passes the literal 1 instead of this field.
        /// </summary>
        int codigoUsuario = 1;

        /// <summary>
        /// The keys given here only choose which Migrate configuration is loaded. Each request
        /// method takes its own keys, which may differ.
        /// </summary>
        public MIGRATE_Solicitacao( OpenAccess.AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            conexao = pConexao;

            configuracao = new Configuracao(pConexao);
            // Must finish before any request runs, because the URLs, directories, partner key and
            // CNPJ all come from this load.
            configuracao.Carregar(pGrupo, pEmpresa, pFilial, pUnidade, Integradora.Migrate);
        }

        /// <summary>
        /// Runs validation, file generation, disk and database logging, transmission, reply logging
        /// and status processing, in that order. A failure in any stage wrapped in a try returns a
        /// Falha result with the error text instead of throwing.
        /// </summary>
        public RetornoNFSe Emissao(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie, Int32 pNumero, NotaFiscalServico nfs)
        {
            InvoiCy nfse = new InvoiCy();
            Invoicyretorno retorno = new Invoicyretorno();
            // Converts the note's stored environment to text and parses it into Ambiente. This
            // value later picks the production or homologation URL. Enum.Parse throws
            // ArgumentException when the text matches no member, and this line is outside any try.
            configuracao.AmbienteEmissao = (Types.Enums.Ambiente)Enum.Parse(typeof(Types.Enums.Ambiente), nfs.AmbienteEmissaoNFSe.ToString());

            // Filled with the request keys first, so even an early rejection returns a result the
            // caller can match to its document.
            RetornoNFSe rNFSe = new RetornoNFSe
            {
                TipoDocumento = Types.Enums.TipoDocumento.NFSe,
                Grupo = pGrupo,
                Empresa = pEmpresa,
                Filial = pFilial,
                Unidade = pUnidade,
                DiferenciadorNumero = pDiferenciadorNumero,
                Serie = pSerie,
                NumeroSequencia = pNumero
            };

            using (DrateVio.Virtual.BLL.NFSe.NotaFiscalServico bllNFSe = new BLL.NFSe.NotaFiscalServico(conexao))
            {
                // A non-empty string means the BLL rejected the request. That text becomes the
                // message unchanged.
                string validacao = bllNFSe.ValidarSolicitacaoEmissao(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);

                if (!string.IsNullOrEmpty(validacao))
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = validacao;
                    return rNFSe;
                }
                else if (nfs.EmissaoEletronica != 1)
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = "Documento não é eletrônico.";
                    return rNFSe;
                }
                else if (nfs.SituacaoNFSe != 5)
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = "Documento já foi enviado.";
                    return rNFSe;
                }
            }



            #region Geração do arquivo

            string documentoEmissao = "";
            Types.LoteExportacaoEdi loteEmissao;
            try
            {
                // Builds the document text into documentoEmissao through the out parameter. The
                // returned lote collects any problems in ChildLog.
                loteEmissao = DrateVio.Virtual.BLL.NFSe.MIGRATE.GeraArquivo_Envio(conexao, out documentoEmissao, pGrupo, pEmpresa, pFilial, pUnidade,
                                                  pDiferenciadorNumero, pSerie, pNumero);
            }
            catch (Exception ex)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gerar o arquivo:\r\n{0}\t{1}", ex.Message, ex.InnerException);

                // Runs before BeginTransaction, so this cancellation is not part of the
                // transaction used later.
                using (DrateVio.Virtual.BLL.NotaFiscalServico notaFiscalServico = new BLL.NotaFiscalServico(conexao))
                {
                    notaFiscalServico.Cancelar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, codigoUsuario, rNFSe.Mensagem);
                }

                return rNFSe;
            }

            // A non-empty ChildLog means the generator reported problems without throwing. The
            // message is built from the lote, and the note is cancelled with an extra true
            // argument that the exception path does not pass.
            if (loteEmissao.ChildLog.Count > 0)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = DrateVio.Virtual.BLL.LoteExportacaoEdi.GeraMsgLote(loteEmissao);

                using (DrateVio.Virtual.BLL.NotaFiscalServico notaFiscalServico = new BLL.NotaFiscalServico(conexao))
                {
                    notaFiscalServico.Cancelar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, codigoUsuario, rNFSe.Mensagem, true);
                }

                return rNFSe;
            }

            #endregion

            #region Gravação das informações / Log do arquivo EDI

            // The header hash is computed from documentoEmissao exactly as generated, so the text
            // must not change after this point.
            nfse = GerarArquivoEnvio(documentoEmissao);

            // What is saved and recorded is the serialized envelope, header included, not the bare
            // document.
            string eParamConteudo = Configuracao.Serialize(nfse);

            try
            {
                // The file name is "envio-" followed by unit, differentiator, series and number,
                // passed to LPad with widths 2, 2, 3 and 10 and '0', and joined with no
                // separators. The same keys therefore always give the same name.
                Xml.SaveAtFileSystem(eParamConteudo, System.IO.Path.Combine(configuracao.DiretorioExportacao.SolicitacaoEmissao,
                                                                            string.Format("envio-{0}{1}{2}{3}.xml",
                                                                                          pUnidade.ToString().LPad(2, '0'),
                                                                                          pDiferenciadorNumero.ToString().LPad(2, '0'),
                                                                                          pSerie.ToString().LPad(3, '0'),
                                                                                          pNumero.ToString().LPad(10, '0'))), true);


                // Recorded as file type Solicitacao. Cancelamento uses the same call with type
                // Cancelamento.
                DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.GravarArquivoEnvio(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                     pSerie, pNumero, eParamConteudo, (int)TipoArquivoNFSe.Solicitacao);
            }
            catch (Exception ex)
            {
                // No transaction is open yet, so nothing is rolled back. If the database write
                // failed, the disk file from the line above may already exist.
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gravar o xml de Envio:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion


            // The transaction opens only around the transmission and the status update. Every path
            // from here ends in a commit or a rollback.
            conexao.BeginTransaction();

            #region Transmissão do aquivo para o Web Service

            // The service is called inside the transaction so that any failure up to the status
            // update is followed by a rollback.
            try
            {
                //Transmitindo o arquivo
                recepcao migrate = new recepcao();
                // Producao selects the production URL. Any other Ambiente value selects the
                // homologation URL.
                migrate.Url = configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? configuracao.UrlProducaoMigrate : configuracao.UrlHomologacaoMigrate;
                // Replaces the empty Invoicyretorno created at the start. Later steps only see a
                // reply that actually came back.
                retorno = migrate.Execute(nfse);
            }
            catch (System.Web.Services.Protocols.SoapException sex)
            {
                // SoapException is caught before Exception because it derives from it. The two
                // handlers differ only in their message text.
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo. Verifique as consigurações de Rede e Proxy:\r\n{0}\t{1}", sex.Message, sex.InnerException);
                return rNFSe;
            }
            catch (Exception ex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            #region Gravação das informações / Log do arquivo EDI de FEEDBACK

            try
            {
                // The deserialized reply is serialized back to XML for the disk copy and the
                // database record.
                string formatoRetornoXML = Configuracao.Serialize(retorno);

                // Saved under RetornoEnvio with the "ret-" prefix and the same key-based suffix as
                // the request file.
                Xml.SaveAtFileSystem(formatoRetornoXML, System.IO.Path.Combine(configuracao.DiretorioExportacao.RetornoEnvio,
                                                                               string.Format("ret-{0}{1}{2}{3}.xml",
                                                                                             pUnidade.ToString().LPad(2, '0'),
                                                                                             pDiferenciadorNumero.ToString().LPad(2, '0'),
                                                                                             pSerie.ToString().LPad(3, '0'),
                                                                                             pNumero.ToString().LPad(10, '0'))), true);

                // If the reply cannot be saved, the transaction is rolled back and the method returns.
                DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.GravarArquivoRetorno(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                       pSerie, pNumero, formatoRetornoXML, (int)TipoArquivoNFSe.Solicitacao);
            }
            catch (Exception ex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gravar o xml de Retorno:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            #region  Alterar a situação do Documento / Log do SIGEToolWS

            try
            {
                // ProcessaRetornoNFSeEnvio builds a fresh RetornoNFSe, which replaces this one,
                // and writes the status through conexao inside the open transaction.
                rNFSe = ProcessaRetornoNFSeEnvio(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, retorno);
            }
            catch (Exception ex)
            {
                // When processing throws, rNFSe was never reassigned, so the result keeps the
                // request keys set at the start.
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar trocar a situação do documento:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            // Sucesso is the only result that commits. Code 999 also returns Sucesso (with
            // SituacaoNFSe Erro), so its cancellation is committed. A top-level message code other
            // than 100 returns Falha and rolls back.
            if (rNFSe.SituacaoProcessamento == SituacaoProcessamento.Sucesso)
                conexao.CommitTransaction();
            else
                conexao.RollbackTransaction();

            return rNFSe;
        }

        /// <summary>
        /// Follows the same stages as Emissao. The reason and the user code are passed only to the
        /// processing step, which cancels the note locally after the service confirms.
        /// </summary>
        public RetornoNFSe Cancelamento(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie, Int32 pNumero, String pMotivo, NotaFiscalServico nfs, Int32 pCodigoUsuario)
        {
            InvoiCy nfse = new InvoiCy();
            Invoicyretorno retorno = new Invoicyretorno();
            configuracao.AmbienteEmissao = (Types.Enums.Ambiente)Enum.Parse(typeof(Types.Enums.Ambiente), nfs.AmbienteEmissaoNFSe.ToString());
            RetornoNFSe rNFSe = new RetornoNFSe
            {
                TipoDocumento = Types.Enums.TipoDocumento.NFSe,
                Grupo = pGrupo,
                Empresa = pEmpresa,
                Filial = pFilial,
                Unidade = pUnidade,
                DiferenciadorNumero = pDiferenciadorNumero,
                Serie = pSerie,
                NumeroSequencia = pNumero
            };

            using (DrateVio.Virtual.BLL.NFSe.NotaFiscalServico bllNFSe = new BLL.NFSe.NotaFiscalServico(conexao))
            {
                // Uses the cancellation-specific BLL validation. A non-empty result rejects the
                // request.
                string validacao = bllNFSe.ValidarSolicitacaoCancelamento(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);

                if (!string.IsNullOrEmpty(validacao))
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = validacao;
                    return rNFSe;
                }
                else if (nfs.EmissaoEletronica != 1)
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = "Documento não é eletrônico.";
                    return rNFSe;
                }
                else if (nfs.SituacaoNFSe != 3)
                {
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = "Documento não pode ser cancelado, pois não está autorizado.";
                    return rNFSe;
                }
            }


            #region Geração do arquivo

            string documentoCancelamento = "";
            try
            {
                // The cancellation event is built in this class rather than by the BLL generator,
                // so there is no lote to check. On failure the note is left as it is.
                nfse = GerarArquivoCancelamento(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
                // Unlike Emissao, this variable holds the serialized envelope, and that text is
                // what gets saved and recorded.
                documentoCancelamento = Configuracao.Serialize(nfse);
            }
            catch (Exception ex)
            {
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gerar o arquivo de Cancelamento:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                return rNFSe;
            }

            #endregion

            #region Gravação das informações / Log do arquivo EDI

            try
            {
                // The request uses the "canc-" prefix under SolicitacaoCancelamento. The reply
                // below uses the same name under RetornoCancelamento, so the two files are told
                // apart only by their directory.
                Xml.SaveAtFileSystem(documentoCancelamento, System.IO.Path.Combine(configuracao.DiretorioExportacao.SolicitacaoCancelamento,
                                                                            string.Format("canc-{0}{1}{2}{3}.xml",
                                                                                          pUnidade.ToString().LPad(2, '0'),
                                                                                          pDiferenciadorNumero.ToString().LPad(2, '0'),
                                                                                          pSerie.ToString().LPad(3, '0'),
                                                                                          pNumero.ToString().LPad(10, '0'))), true);


                DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.GravarArquivoEnvio(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                     pSerie, pNumero, documentoCancelamento, (int)TipoArquivoNFSe.Cancelamento);
            }
            catch (Exception ex)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gravar o xml em disco:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion


            // Opened after the request is logged, so the disk and database records of the request
            // survive a later rollback.
            conexao.BeginTransaction();

            #region Transmissão do aquivo para o Web Service


            try
            {
                //Transmitindo o arquivo
                recepcao migrate = new recepcao();
                // The URL comes from AmbienteEmissao, which was set from this note at the start of
                // the method.
                migrate.Url = configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? configuracao.UrlProducaoMigrate : configuracao.UrlHomologacaoMigrate;
                retorno = migrate.Execute(nfse);
            }
            catch (System.Web.Services.Protocols.SoapException sex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo de Cancelamento. Verifique as consigurações de Rede e Proxy:\r\n{0}\t{1}", sex.Message, sex.InnerException);
                return rNFSe;
            }
            catch (Exception ex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo de Cancelamento:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            #region Gravação das informações / Log do arquivo EDI de FEEDBACK

            try
            {
                string formatoRetornoXML = Configuracao.Serialize(retorno);

                // Same key-based name as the request file, in the reply directory.
                Xml.SaveAtFileSystem(formatoRetornoXML, System.IO.Path.Combine(configuracao.DiretorioExportacao.RetornoCancelamento,
                                                                               string.Format("canc-{0}{1}{2}{3}.xml",
                                                                                             pUnidade.ToString().LPad(2, '0'),
                                                                                             pDiferenciadorNumero.ToString().LPad(2, '0'),
                                                                                             pSerie.ToString().LPad(3, '0'),
                                                                                             pNumero.ToString().LPad(10, '0'))), true);


                DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.GravarArquivoRetorno(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                       pSerie, pNumero, formatoRetornoXML, (int)TipoArquivoNFSe.Cancelamento);
            }
            catch (Exception ex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gravar o xml de Retorno:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            #region  Alterar a situação do Documento / Log do SIGEToolWS

            try
            {
                // Passes pMotivo and pCodigoUsuario, which are used only if the service confirms
                // the cancellation.
                rNFSe = ProcessaRetornoNFSeCancelamento(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pMotivo, retorno, pCodigoUsuario);
            }
            catch (Exception ex)
            {
                conexao.RollbackTransaction();

                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar trocar a situação do documento:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            #endregion

            // Only a confirmed cancellation returns Sucesso and commits. Every other reply rolls
            // back all status writes made during processing.
            if (rNFSe.SituacaoProcessamento == SituacaoProcessamento.Sucesso)
                conexao.CommitTransaction();
            else
                conexao.RollbackTransaction();

            return rNFSe;
        }

        /// <summary>
        /// Rebuilds the emission document with the same generator and sends it again. There is no
        /// validation, no transaction and no reply processing. AmbienteEmissao is not set here, so
        /// the URL follows the last value set on this instance, or the one loaded by Carregar.
        /// </summary>
        public RetornoNFSe Reimpressao(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie, Int32 pNumero)
        {
            InvoiCy nfse = new InvoiCy();
            Invoicyretorno retorno = new Invoicyretorno();
            RetornoNFSe rNFSe = new RetornoNFSe
            {
                TipoDocumento = Types.Enums.TipoDocumento.NFSe,
                Grupo = pGrupo,
                Empresa = pEmpresa,
                Filial = pFilial,
                Unidade = pUnidade,
                DiferenciadorNumero = pDiferenciadorNumero,
                Serie = pSerie,
                NumeroSequencia = pNumero
            };
            #region Geração do arquivo
            string documentoReimpressao = "";
            Types.LoteExportacaoEdi loteReimpressao;

            try
            {
                // Same generator as Emissao. On failure the note is not cancelled here.
                loteReimpressao = DrateVio.Virtual.BLL.NFSe.MIGRATE.GeraArquivo_Envio(conexao, out documentoReimpressao, pGrupo, pEmpresa, pFilial, pUnidade,
                                                  pDiferenciadorNumero, pSerie, pNumero);
            }
            catch (Exception ex)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar gerar o arquivo de Reimpressão:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            // Generator problems only return Falha. Unlike Emissao, no cancellation takes place.
            if (loteReimpressao.ChildLog.Count > 0)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = DrateVio.Virtual.BLL.LoteExportacaoEdi.GeraMsgLote(loteReimpressao);
                return rNFSe;
            }

            #endregion

            #region Gravação das informações / Log do arquivo EDI

            nfse = GerarArquivoEnvio(documentoReimpressao);

            string eParamConteudo = Configuracao.Serialize(nfse);

            try
            {

                //Transmitindo o arquivo
                recepcao migrate = new recepcao();
                // The reply is not inspected. Any call that returns without throwing counts as
                // success below.
                migrate.Url = configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? configuracao.UrlProducaoMigrate : configuracao.UrlHomologacaoMigrate;
                retorno = migrate.Execute(nfse);
            }
            catch (System.Web.Services.Protocols.SoapException sex)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo de Reimpressão. Verifique as consigurações de Rede e Proxy:\r\n{0}\t{1}", sex.Message, sex.InnerException);
                return rNFSe;
            }
            catch (Exception ex)
            {
                rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                rNFSe.Mensagem = string.Format("Ocorreu um erro ao tentar transmitir o arquivo de Reimpressão:\r\n{0}\t{1}", ex.Message, ex.InnerException);
                return rNFSe;
            }

            // Runs outside any try, so a database error here propagates to the caller. It records
            // the raw document text (not the envelope) with type Reimpressao.
            DrateVio.Virtual.BLL.NotaFiscalServico_ArquivoNFSe.GravarArquivoEnvio(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                 pSerie, pNumero, documentoReimpressao, (int)TipoArquivoNFSe.Reimpressao);

            #endregion

            // Success here only means the call returned. The content of retorno is not checked.
            rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
            rNFSe.Mensagem = "Solicitação de Reimpressão Enviada com Sucesso.";
            return rNFSe;
        }

        /// <summary>
        /// Builds a one-item envelope around the given text. EmpPK is the partner key, and EmpCK is
        /// GeraHashMD5 of the exact document text. EmpCO, Parametros and Texto are empty strings.
        /// </summary>
        private InvoiCy GerarArquivoEnvio(string pDocumento)
        {

            List<InvoiCyRecepcaoDadosItem> eItem = new List<InvoiCyRecepcaoDadosItem>();

            InvoiCyRecepcaoCabecalho eCabecalho = new InvoiCyRecepcaoCabecalho
            {
                EmpPK = this.configuracao.ChaveParceiro_PK,
                EmpCK = this.configuracao.GeraHashMD5(pDocumento),
                EmpCO = ""
            };

            InvoiCyRecepcaoDadosItem eParam = new InvoiCyRecepcaoDadosItem();
            eParam.Documento = pDocumento;
            eParam.Parametros = "";
            eItem.Add(eParam);

            InvoiCyRecepcaoInformacoes eInfo = new InvoiCyRecepcaoInformacoes
            {
                Texto = ""
            };

            return new InvoiCy
            {
                Cabecalho = eCabecalho,
                Informacoes = eInfo,
                Dados = eItem.ToArray()
            };
        }

        /// <summary>
        /// Loads the note number, NFSe number and environment, plus the series code. It then
        /// assembles an EnvioEvento XML by string concatenation and wraps it like GerarArquivoEnvio
        /// does.
        /// </summary>
        private InvoiCy GerarArquivoCancelamento(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie,
                                                 Int32 pNumero)
        {

            List<InvoiCyRecepcaoDadosItem> eItem = new List<InvoiCyRecepcaoDadosItem>();

            // Only the columns added here are requested. Other fields of nfs are not loaded for
            // this call.
            var nfs = new BLL.NotaFiscalServico().AddColumn(Types.Enums.Columns.NotaFiscalServico.Numero)
                                                 .AddColumn(Types.Enums.Columns.NotaFiscalServico.NumeroNFSe)
                                                 .AddColumn(Types.Enums.Columns.NotaFiscalServico.AmbienteEmissaoNFSe)
                                                 .Select(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);

            // The series is looked up by group, company and series only, without branch or unit.
            Serie s = new BLL.Serie().AddColumn(Types.Enums.Columns.Serie.Sigla).Select(pGrupo, pEmpresa, pSerie);

            string documento = "<EnvioEvento>";
            documento += "<ModeloDocumento>NFSe</ModeloDocumento>";
            documento += "<Versao>1.00</Versao>";
            documento += "<Evento>";
            documento += "<CNPJ>" + this.configuracao.CNPJ_Emissor + "</CNPJ>";
            // The NFSe number comes from the stored note. The RPS number below is the local
            // sequence number passed in.
            documento += "<NFSeNumero>" + nfs.NumeroNFSe + "</NFSeNumero>";
            documento += "<RPSNumero>" + pNumero.ToString() + "</RPSNumero>";
            documento += "<RPSSerie>" + s.Sigla + "</RPSSerie>";
            documento += "<EveTp>110111</EveTp>";
            // The environment is written from the note's own stored value, not from
            // configuracao.AmbienteEmissao.
            documento += "<tpAmb>" + nfs.AmbienteEmissaoNFSe.ToString() + "</tpAmb>";
            documento += "</Evento>";
            documento += "</EnvioEvento>";
            // The hash is taken over the finished documento, so no element may be appended after
            // this point.
            InvoiCyRecepcaoCabecalho eCabecalho = new InvoiCyRecepcaoCabecalho
            {
                EmpPK = this.configuracao.ChaveParceiro_PK,
                EmpCK = this.configuracao.GeraHashMD5(documento),
                EmpCO = ""
            };

            InvoiCyRecepcaoDadosItem eParam = new InvoiCyRecepcaoDadosItem();
            eParam.Documento = documento;
            eParam.Parametros = "";
            eItem.Add(eParam);

            InvoiCyRecepcaoInformacoes eInfo = new InvoiCyRecepcaoInformacoes
            {
                Texto = ""
            };

            return new InvoiCy
            {
                Cabecalho = eCabecalho,
                Informacoes = eInfo,
                Dados = eItem.ToArray()
            };
        }

        /// <summary>
        /// Visits every message and every document, and acts only on entries whose DocNumero equals
        /// pNumero. Each match, and each message whose code is not 100, overwrites the result, so
        /// the last one wins. For example, [100 with situation 104, then code 200] ends as Falha.
        /// With no match, only the key fields are set.
        /// </summary>
        public RetornoNFSe ProcessaRetornoNFSeEnvio(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie,
                                                            Int32 pNumero, Invoicyretorno pRetorno)
        {
            RetornoNFSe rNFSe = new RetornoNFSe
            {
                TipoDocumento = Types.Enums.TipoDocumento.NFSe,
                Grupo = pGrupo,
                Empresa = pEmpresa,
                Filial = pFilial,
                Unidade = pUnidade,
                DiferenciadorNumero = pDiferenciadorNumero,
                Serie = pSerie,
                NumeroSequencia = pNumero
            };

            foreach (InvoiCyRetornoMensagemItem mensagem in pRetorno.Mensagem)
            {
                // Only top-level code 100 carries documents to examine. Any other code is handled
                // as a failure in the else branch.
                if (mensagem.Codigo == 100)
                {

                    foreach (InvoiCyRetornoMensagemItemDocumentosItem documento in mensagem.Documentos)
                    {
                        RetornoMigrateEnvio rNfse = new RetornoMigrateEnvio();
                        // Wraps the fragment in a RetornoMigrate root element so it can be
                        // deserialized as RetornoMigrateEnvio.
                        string xmlString = "<RetornoMigrate>" + documento.Documento + "</RetornoMigrate>";

                        rNfse = Configuracao.DeSerialize<RetornoMigrateEnvio>(xmlString);
                        foreach (DocumentoEnvio docEmi in rNfse.Documento)
                        {
                            // Convert.ToInt32 returns 0 for a null DocNumero and throws
                            // FormatException for non-numeric text. That exception reaches
                            // Emissao's catch, which rolls back.
                            if (pNumero == Convert.ToInt32(docEmi.DocNumero)) 
                            {

                                // Situation 999 reports processing success with document status
                                // Erro. The note is cancelled with user 1 inside the transaction,
                                // and because the result is Sucesso the caller commits it.
                                if (docEmi.Situacao.SitCodigo == "999")
                                {
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                    rNFSe.SituacaoNFSe = SituacaoArquivo.Erro;

                                    rNFSe.Mensagem = docEmi.Situacao.SitCodigo + "-" + docEmi.Situacao.SitDescricao;
                                    new BLL.NotaFiscalServico(conexao).Cancelar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, 1, rNFSe.Mensagem, true,
                                                                                  null, null, null, null, null, null, null, true);
                                }
                                else if (docEmi.Situacao.SitCodigo == "104" || docEmi.Situacao.SitCodigo == "105")
                                {
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                    rNFSe.SituacaoNFSe = SituacaoArquivo.Aguardando;
                                    rNFSe.Mensagem = "Solicitação de Emissão Enviada com Sucesso. Aguardando Autorização da Prefeitura.";

                                    DrateVio.Virtual.BLL.NFSe.SituacaoNFSe.AguardandoProcessamento(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                                  pSerie, pNumero, protocoloEnvio: docEmi.DocProtocolo);
                                }
                                else if (docEmi.Situacao.SitCodigo == "111")
                                {
                                    // Code 111 hands the whole result to MIGRATE_Retorno, which
                                    // queries again. Its first result replaces rNFSe; when it
                                    // returns nothing, rNFSe stays unset (Falha).
                                    MIGRATE_Retorno MIGRATErretorno = new MIGRATE_Retorno(conexao, configuracao.Grupo, configuracao.Empresa, configuracao.Filial, configuracao.Unidade);

                                    // MIGRATE_Retorno is built from configuracao's own keys, so it
                                    // loads this instance's configuration even when the method's
                                    // keys differ.
                                    rNFSe = MIGRATErretorno.ProcessarRetorno(pGrupo, pEmpresa, pFilial, pUnidade, pNumero, pNumero, pSerie).FirstOrDefault() ?? rNFSe;
                                    // A line MIGRATE_Retorno processed (Normal) is a success here, so Emissao commits it.
                                    if (rNFSe.SituacaoProcessamento == SituacaoProcessamento.Normal)
                                        rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                }
                                else if (docEmi.Situacao.SitCodigo == "100")
                                {
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                    if (!string.IsNullOrEmpty(docEmi.NFSe.NFSeNumero))
                                    {
                                        rNFSe.SituacaoNFSe = SituacaoArquivo.Autorizado;
                                        rNFSe.Mensagem = docEmi.Situacao.SitCodigo + "-" + docEmi.Situacao.SitDescricao;

                                        // DocProtocolo is passed in two argument positions,
                                        // followed by null, then the situation code, description
                                        // and verification code.
                                        DrateVio.Virtual.BLL.NFSe.SituacaoNFSe.Autorizado(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                                 pSerie, pNumero,
                                                                                                 docEmi.DocNumero,
                                                                                                 docEmi.NFSe.NFSeNumero,
                                                                                                 docEmi.DocProtocolo,
                                                                                                 docEmi.DocProtocolo,
                                                                                                 null,
                                                                                                 docEmi.Situacao.SitCodigo,
                                                                                                 docEmi.Situacao.SitDescricao,
                                                                                                 docEmi.NFSe.NFSeCodVerificacao);
                                    }
                                    else
                                    {
                                        // Still Sucesso, so the waiting status written below is
                                        // committed.
                                        rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                        rNFSe.SituacaoNFSe = SituacaoArquivo.Aguardando;
                                        rNFSe.Mensagem = "Solicitação de Emissão Enviada com Sucesso. Porém ao receber o retorno não foi possível identificar o número da NFSe.";

                                        DrateVio.Virtual.BLL.NFSe.SituacaoNFSe.AguardandoProcessamento(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                                      pSerie, pNumero, protocoloEnvio: docEmi.DocProtocolo);
                                    }
                                }
                                else
                                {
                                    // Unlisted situations return Sucesso and Aguardando with the
                                    // code text but write no status, so the commit persists
                                    // nothing from this branch.
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                    rNFSe.SituacaoNFSe = SituacaoArquivo.Aguardando;
                                    rNFSe.Mensagem = docEmi.Situacao.SitCodigo + "-" + docEmi.Situacao.SitDescricao;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A non-100 message sets Falha, and Emissao rolls back. Because results
                    // overwrite, a later matching document can still replace this one.
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.SituacaoNFSe = SituacaoArquivo.Aguardando;
                    rNFSe.Mensagem = mensagem.Codigo.ToString() + " - " + mensagem.Descricao;
                }
            }
            return rNFSe;
        }
        /// <summary>
        /// Walks the reply like ProcessaRetornoNFSeEnvio. Only situation 101 for this note's number
        /// counts as success, and the last match or failing message wins.
        /// </summary>
        public RetornoNFSe ProcessaRetornoNFSeCancelamento(Int32 pGrupo, Int32 pEmpresa, Int32 pFilial, Int32 pUnidade, Int32 pDiferenciadorNumero, Int32 pSerie,
                                                            Int32 pNumero, string pMotivo, Invoicyretorno pRetorno, Int32 pCodigoUsuario)
        {
            RetornoNFSe rNFSe = new RetornoNFSe
            {
                TipoDocumento = Types.Enums.TipoDocumento.NFSe,
                Grupo = pGrupo,
                Empresa = pEmpresa,
                Filial = pFilial,
                Unidade = pUnidade,
                DiferenciadorNumero = pDiferenciadorNumero,
                Serie = pSerie,
                NumeroSequencia = pNumero
            };

            foreach (InvoiCyRetornoMensagemItem mensagem in pRetorno.Mensagem)
            {
                if (mensagem.Codigo == 100)
                {
                    foreach (InvoiCyRetornoMensagemItemDocumentosItem documento in mensagem.Documentos)
                    {
                        RetornoMigrateEnvio rNfse = new RetornoMigrateEnvio();
                        string xmlString = "<RetornoMigrate>" + documento.Documento + "</RetornoMigrate>";

                        rNfse = Configuracao.DeSerialize<RetornoMigrateEnvio>(xmlString);
                        foreach (DocumentoEnvio docEmi in rNfse.Documento)
                        {
                            if (pNumero == Convert.ToInt32(docEmi.DocNumero))
                            {
                                if (docEmi.Situacao.SitCodigo == "101")
                                {
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Sucesso;
                                    rNFSe.Mensagem = docEmi.Situacao.SitCodigo + "-" + docEmi.Situacao.SitDescricao;
                                    // On 101 the code calls Autorizado with the protocol, then
                                    // Cancelada, then Cancelar with the user and reason. All three
                                    // run on conexao in the open transaction, so if any one
                                    // throws, Cancelamento rolls back all of them.
                                    DrateVio.Virtual.BLL.NFSe.SituacaoNFSe.Autorizado(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                                 pSerie, pNumero, protocoloEnvio: docEmi.DocProtocolo);

                                    DrateVio.Virtual.BLL.NFSe.SituacaoNFSe.Cancelada(conexao, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero,
                                                                                                 pSerie, pNumero);

                                    new BLL.NotaFiscalServico(conexao).Cancelar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero,
                                                                                  pCodigoUsuario, pMotivo);
                                }
                                else
                                {
                                    // Any other situation returns Falha and Erro, so Cancelamento
                                    // rolls back and the note keeps its status.
                                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                                    rNFSe.SituacaoNFSe = SituacaoArquivo.Erro;
                                    rNFSe.Mensagem = docEmi.Situacao.SitCodigo + "-" + docEmi.Situacao.SitDescricao;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Unlike the emission handler, SituacaoNFSe is left unset here. Only the
                    // processing status and the message change.
                    rNFSe.SituacaoProcessamento = SituacaoProcessamento.Falha;
                    rNFSe.Mensagem = mensagem.Codigo.ToString() + " - " + mensagem.Descricao;
                }
            }
            return rNFSe;
        }
    }
}
