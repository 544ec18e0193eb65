/*
 * Queries the service-invoice reception web service for the status of invoices in a number range
 * and series, and turns the reply into a list of RetornoNFSe results while updating local invoice
 * records. The constructor loads one Configuracao, which every later call reuses for URLs,
 * environment, issuer CNPJ, partner key and export directories. ProcessarRetorno wraps
 * ProcessarRetornoEmissao. That method builds the request with GerarArquivoConsulta, archives the
 * request and reply XML, calls the service and hands the reply to ProcessaRetornoNFSe.
 * BuscarRetornoDiretorio drives this flow once for each pending document.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Web;
using System.Web.Services.Protocols;
using DrateVio.Virtual.Types.NFSe;
using DrateVio.Virtual.BLL;
using DrateVio.Virtual.Util;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Helpers;
using DrateVio.Virtual.Types.NFSe.Enums;
using DrateVio.Virtual.Services.WS.NFSe.Migrate.InvoiCyRecepcao;
using System.Runtime.Serialization.Json;

namespace DrateVio.Virtual.Services.NFSe
{
    /// <summary>
    /// The configuration is fixed by the keys given to the constructor, so the group, company,
    /// branch and unit passed to later methods do not reload it.
    /// </summary>
    public class MIGRATE_Retorno
    {

        //Variaveis de Conexão
        private AvaConnection conexao;
        private Configuracao configuracao;

        //Construtor
        public MIGRATE_Retorno(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            conexao = pConexao;

            // Configuration must be loaded here, before any query, because request building and
            // URL choice read it.
            configuracao = new Configuracao(pConexao);
            configuracao.Carregar(pGrupo, pEmpresa, pFilial, pUnidade, Integradora.Migrate);
        }

        //Processa o retorno da consulta das notas de serviço no intervalo informado
        public List<RetornoNFSe> ProcessarRetorno(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pNumeroInicial, int pNumeroFinal, int pSerie)
        {
            List<RetornoNFSe> retorno = new List<RetornoNFSe>();
            try
            {  
                // Any exception from building, sending or parsing is turned into a single result
                // entry, so callers get a list rather than an exception.
                retorno = ProcessarRetornoEmissao(pGrupo, pEmpresa, pFilial, pUnidade, pNumeroInicial, pNumeroFinal, pSerie);
            }
            catch (Exception ex)
            {
                RetornoNFSe linhaRetorno = new RetornoNFSe();
                linhaRetorno.Mensagem = string.Format("Ocorreu um erro ao tentar processar o arquivo {0}:\r\n{1}\t{2}", "nomeArquivo", ex.Message, ex.InnerException);
                retorno.Add(linhaRetorno);

                return retorno;
            }

            return retorno;
        }     

        private List<RetornoNFSe> ProcessarRetornoEmissao(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pNumeroInicial, int pNumeroFinal, int pSerie)
        {
            InvoiCy invoicyparametro = new InvoiCy();
            Invoicyretorno invoicyretorno = new Invoicyretorno();

            // One timestamp is shared by the request and reply file names, so env-X.xml and
            // retCons-X.xml with the same X belong to the same query.
            string datahora = DateTime.Now.ToString("yyyyMMddHHmmss");

            invoicyparametro = GerarArquivoConsulta(pGrupo, pEmpresa, pFilial, pUnidade, pNumeroInicial, pNumeroFinal, pSerie);

            // Archiving errors are swallowed so that a failed file write never stops the query
            // itself.
            try { Util.Xml.SaveAtFileSystem(Configuracao.Serialize(invoicyparametro), Path.Combine(configuracao.DiretorioExportacao.SolicitacaoConsulta, string.Format("env-{0}.xml", datahora)), true); }
            catch (Exception e) { }

            // The endpoint depends on the configured environment: the production URL for Producao,
            // the homologation URL otherwise.
            recepcao servico = new recepcao()
            {
                Url = configuracao.AmbienteEmissao == Types.Enums.Ambiente.Producao ? configuracao.UrlProducaoMigrate : configuracao.UrlHomologacaoMigrate
            };

            // Errors from the web service call are not caught here; they reach ProcessarRetorno's
            // handler.
            invoicyretorno = servico.Execute(invoicyparametro);

            // Stays empty if serialization fails; the deserialized reply object is still
            // processed.
            string xmlRetorno = "";
            try
            {
                xmlRetorno = Configuracao.Serialize(invoicyretorno);
                Util.Xml.SaveAtFileSystem(xmlRetorno, Path.Combine(configuracao.DiretorioExportacao.RetornoConsulta, string.Format("retCons-{0}.xml", datahora)), true);

            }
            catch (Exception e) { }

            return ProcessaRetornoNFSe(pGrupo, pEmpresa, pFilial, pUnidade, pSerie, invoicyretorno, xmlRetorno);
        }

        public List<RetornoNFSe> BuscarRetornoDiretorio(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pCodigoUsuario)
        {
            List<RetornoNFSe> lista = new List<RetornoNFSe>();
            try
            {
                // Pending documents are grouped by series, and each one is queried with start and
                // end set to its own number. For example, documents 10 and 11 of series 1 cause
                // two calls, (10,10) and (11,11).
                var listaDocumentosPorSeries = from doc in new NotaFiscalServico().BuscaDocumentosAguardandoProcessamento(pGrupo, pEmpresa, pFilial, pUnidade) group doc by doc.Serie into g select new { Serie = g.Key, listaDoc = g };
                foreach (var DocumentoPorSeries in listaDocumentosPorSeries)
                {
                    foreach (var nf in DocumentoPorSeries.listaDoc)
                    {
                        // ProcessarRetorno catches its own errors, so a failing document adds an
                        // error entry and the loop goes on; the outer catch covers the lookup of
                        // pending documents.
                        lista.AddRange(ProcessarRetorno(pGrupo, pEmpresa, pFilial, pUnidade, nf.Numero, nf.Numero, DocumentoPorSeries.Serie));
                    }
                }
            }
            catch (Exception ex)
            {
                 lista.Add(new RetornoNFSe(ex.Message + "\t" + ex.InnerException, SituacaoProcessamento.Erro));
            }
            return lista;

        }

        private InvoiCy GerarArquivoConsulta(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pNumeroInicial, int pNumeroFinal, int pSerie)
        {
            List<InvoiCyRecepcaoDadosItem> Dados = new List<InvoiCyRecepcaoDadosItem>();
            var serieBLL = new Serie();
            var serieEntidade = new Types.Serie();
            // The series is looked up by code so that its Sigla, not the numeric code, is sent in
            // the Serie element.
            serieEntidade = serieBLL.AddColumn(Types.Enums.Columns.Serie.Sigla).Select(pGrupo, pEmpresa, pSerie);
           

            // tpAmb carries the numeric value of the environment enum; access key and emission
            // dates are sent empty, so the query is by number range only.
            string documento = "<Consulta>";
            documento += "<ModeloDocumento>NFSe</ModeloDocumento>";
            documento += "<Versao>1.0</Versao>";
            documento += "<tpAmb>" + ((int)configuracao.AmbienteEmissao).ToString() + "</tpAmb>";
            documento += "<CnpjEmissor>" + configuracao.CNPJ_Emissor + "</CnpjEmissor>";
            documento += "<NumeroInicial>" + pNumeroInicial.ToString() + "</NumeroInicial>";
            documento += "<NumeroFinal>" + pNumeroFinal.ToString() + "</NumeroFinal>";
            documento += "<Serie>" + serieEntidade.Sigla + "</Serie>";
            documento += "<ChaveAcesso/>";
            documento += "<DataEmissaoInicial/>";
            documento += "<DataEmissaoFinal/>";
            documento += "</Consulta>";

            // Only the situation is requested (S); full XML, links, PDF and events are all turned
            // off.
            string parametros = "<ParametrosConsulta>";
            parametros += "<Situacao>S</Situacao>";
            parametros += "<XMLCompleto>N</XMLCompleto>";
            parametros += "<XMLLink>N</XMLLink>";
            parametros += "<PDFBase64>N</PDFBase64>";
            parametros += "<PDFLink>N</PDFLink>";
            parametros += "<Eventos>N</Eventos>";
            parametros += "</ParametrosConsulta>";


            // EmpCK is the MD5 hash of the final Consulta string, so documento must not change
            // after this point; the parameters are not part of the hash.
            InvoiCyRecepcaoCabecalho CabecalhoItem = new InvoiCyRecepcaoCabecalho
            {
                EmpPK = configuracao.ChaveParceiro_PK,
                EmpCK = configuracao.GeraHashMD5(documento),
                EmpCO = ""
            };

            InvoiCyRecepcaoDadosItem DadosItem = new InvoiCyRecepcaoDadosItem();
            DadosItem.Documento = documento;
            DadosItem.Parametros = parametros;

            // Each request carries exactly one data item.
            Dados.Add(DadosItem);

            InvoiCyRecepcaoInformacoes Informacoes = new InvoiCyRecepcaoInformacoes();
            Informacoes.Texto = "";

            InvoiCy invoicy = new InvoiCy
            {
                Cabecalho = CabecalhoItem,
                Informacoes = Informacoes,
                Dados = Dados.ToArray()
            };

            return invoicy;
        }

        private List<RetornoNFSe> ProcessaRetornoNFSe(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSerie, Invoicyretorno pRetorno, string pXmlRetorno)
        {
            List<RetornoNFSe> retorno = new List<RetornoNFSe>();
            // A message with code 100 carries documents to process; any other code becomes one
            // entry holding the code and description, with no invoice keys.
            foreach (InvoiCyRetornoMensagemItem Mensagem in pRetorno.Mensagem)
            {
                if (Mensagem.Codigo == 100)
                {
                    foreach (InvoiCyRetornoMensagemItemDocumentosItem doc in Mensagem.Documentos)
                    {
                        // Each document fragment is wrapped in a RetornoMigrate root so it can be
                        // deserialized as one element holding its Documento list.
                        Types.NFSe.RetornoMigrate spcBody = Configuracao.DeSerialize<Types.NFSe.RetornoMigrate>("<RetornoMigrate>" + doc.Documento + "</RetornoMigrate>");
                        foreach (var documento in spcBody.Documento)
                        {
                            try
                            {
                                var notaFiscalServicoBLL = new NotaFiscalServico();
                                // The local invoice is found with the configured default number
                                // differentiator and the given series; a DocNumero that is not
                                // numeric throws and becomes an error entry for that document
                                // only.
                                var nf = notaFiscalServicoBLL.Select(pGrupo, pEmpresa, pFilial, pUnidade, configuracao.DiferenciadorNumeroPadrao , pSerie , Convert.ToInt32(documento.DocNumero));

                                // A Numero of 0 or less is taken as "not found", and such
                                // documents add no entry.
                                if (nf.Numero > 0 )
                                {
                                    // Only invoices in situation 1 or 5 are updated and reported;
                                    // those in other situations are skipped without an entry.
                                    if ((nf.SituacaoNFSe == 1) || (nf.SituacaoNFSe == 5))
                                    {
                                        // These key fields are assigned again after the status
                                        // branch, where Serie takes nf.Serie.
                                        RetornoNFSe retornoNFSe = new RetornoNFSe
                                        {
                                            TipoDocumento = Types.Enums.TipoDocumento.NotaFiscalServico,
                                            Grupo = nf.Grupo,
                                            Empresa = nf.Empresa,
                                            Filial = nf.Filial,
                                            Unidade = nf.Unidade,
                                            DiferenciadorNumero = nf.DiferenciadorNumero,
                                            Serie = nf.DiferenciadorNumero,
                                            NumeroSequencia = nf.Numero
                                        };

                                        // Code 999 cancels the local invoice, using
                                        // "code-description" as the reason text.
                                        if (documento.DocSitCodigo == "999")
                                        {
                                            retornoNFSe.SituacaoNFSe = SituacaoArquivo.Cancelado;

                                            notaFiscalServicoBLL.Cancelar(nf.Grupo, nf.Empresa, nf.Filial, nf.Unidade, nf.DiferenciadorNumero, nf.Serie, nf.Numero, 1, documento.DocSitCodigo + "-" + documento.DocSitDescricao,
                                                 true, documento.DocNumero, null, null, null, null, documento.DocSitCodigo, documento.DocSitDescricao, false);

                                        }
                                        else if (documento.DocSitCodigo == "104" || documento.DocSitCodigo == "105")
                                        {
                                            // Codes 104 and 105 are only reported; the local
                                            // invoice is not changed.
                                            retornoNFSe.SituacaoNFSe = SituacaoArquivo.Estampado;
                                        }
                                        else if (documento.DocSitCodigo == "100")
                                        {
                                            // Code 100 records the authorization with the invoice
                                            // number, protocol and verification code returned by
                                            // the service.
                                            retornoNFSe.SituacaoNFSe = SituacaoArquivo.Autorizado;
                                            BLL.NFSe.SituacaoNFSe.Autorizado(conexao, nf.Grupo, nf.Empresa, nf.Filial, nf.Unidade, nf.DiferenciadorNumero, nf.Serie, nf.Numero, documento.DocNumero, documento.NFSe.NFSeNumero
                                            , null, documento.DocProtocolo, null, documento.DocSitCodigo, documento.DocSitDescricao, documento.NFSe.NFSeCodVerificacao);
                                        }

                                        retornoNFSe.Grupo = nf.Grupo;
                                        retornoNFSe.Empresa = nf.Empresa;
                                        retornoNFSe.Filial = nf.Filial;
                                        retornoNFSe.Unidade = nf.Unidade;
                                        retornoNFSe.DiferenciadorNumero = nf.DiferenciadorNumero;
                                        retornoNFSe.Serie = nf.Serie;
                                        retornoNFSe.NumeroSequencia = nf.Numero;
                                        // Any other code reaches this point with no SituacaoNFSe
                                        // set, but it is still added with the returned code and
                                        // description.
                                        retornoNFSe.Mensagem = documento.DocSitCodigo + " - " + documento.DocSitDescricao;
                                        retornoNFSe.ChaveAcessoNFSe = documento.DocChaAccesso;
                                        retornoNFSe.ChaveRPS = documento.NFSe.NFSeCodVerificacao;
                                        retornoNFSe.SituacaoProcessamento = SituacaoProcessamento.Normal;

                                        retorno.Add(retornoNFSe);
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // Missing parts of the exception are replaced with empty strings
                                // so the message format never receives null.
                                string Message = e.Message == null ? "" : e.Message.ToString();
                                string InnerException = e.InnerException == null ? "" : e.InnerException.ToString();
                                string StackTrace = e.StackTrace == null ? "" : e.StackTrace.ToString();

                                string mensagem = string.Format("Ocorreu um erro. Message: {0}," + Environment.NewLine + " InnerException: {1}," + Environment.NewLine + " StackTrace: {2}", Message, InnerException, StackTrace);

                                // The error entry carries no invoice keys, so only the message
                                // text ties it to a document.
                                retorno.Add(new RetornoNFSe()
                                {
                                    SituacaoProcessamento = SituacaoProcessamento.Erro,
                                    SituacaoNFSe = SituacaoArquivo.Estampado,
                                    Mensagem = mensagem
                                });

                            }
                        }

                    }
                }
                else
                {
                    // A rejected message is marked Estampado and no local invoice is touched.
                    retorno.Add(new RetornoNFSe()
                    {
                        SituacaoNFSe = SituacaoArquivo.Estampado,
                        Mensagem = Mensagem.Codigo + " - " + Mensagem.Descricao
                    });
                }
            }
            return retorno;
        }
    }
}
