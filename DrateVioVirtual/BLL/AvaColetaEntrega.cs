/*
 * Serves the driver's app for pickups and deliveries. It lists the company's occurrence types,
 * checks and stores an occurrence reported against a transport document (conhecimento), returns
 * the documents and invoices of the driver's open manifest, records vehicle departures and
 * arrivals, and looks up app parameters. Every query goes through the inherited Sql helper, which
 * binds its values in order to @p0, @p1 and so on, so each argument's position must match its
 * placeholder. The seven-column document key in ChaveConhecimento is shared by the occurrence
 * checks and the invoice lookups. Results come back as typed objects, as JSON text from
 * JavaScriptSerializer, or as an XmlDocument, depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Serialization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaColetaEntrega;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Coletas e entregas do motorista: ocorrências, documentos do manifesto, saídas e chegadas do veículo e parâmetros
    /// </summary>
    public class AvaColetaEntrega : BaseBLL
    {
        private const string ChaveConhecimento = "grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND serie = @p5 AND numero = @p6";

        public AvaColetaEntrega(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Formats a date column with the invariant culture, so separators do not depend on the
        /// server locale. A database null yields null, which makes the field null in the JSON. Any
        /// non-null value must be a DateTime, or the cast throws.
        /// </summary>
        private static string Data(object pValor, string pFormato)
        {
            return pValor == DBNull.Value ? null : ((DateTime)pValor).ToString(pFormato, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tipos de ocorrência da empresa usados na coleta/entrega
        /// </summary>
        public RetornoRetornarCadastroOcorrencia RetornarCadastroOcorrencia(int pGrupo, int pEmpresa)
        {
            // sucesso starts true and the list starts empty, so a company with no occurrence types
            // flagged for pickup/delivery still succeeds with zero items.
            RetornoRetornarCadastroOcorrencia ret = new RetornoRetornarCadastroOcorrencia { sucesso = true, ocorrencias = new List<Ocorrencia>() };
            PgSqlDataReader dr = Sql("SELECT codigo, descricao FROM ocorrencia WHERE grupo = @p0 AND empresa = @p1 AND utilizacoletaentrega ORDER BY codigo", pGrupo, pEmpresa);
            while (dr.Read())
                ret.ocorrencias.Add(new Ocorrencia { codigo = Convert.ToInt32(dr["codigo"]), descricao = Convert.ToString(dr["descricao"]) });
            return ret;
        }

        /// <summary>
        /// Grava a ocorrência enviada pelo dispositivo sobre um conhecimento; devolve o JSON de RetornoSincronizarOcorrencia
        /// </summary>
        public string SincronizarOcorrencia(Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia pOcorrencia)
        {
            Types.AvaMobile.AvaColetaEntrega.InserirOcorrencia o = pOcorrencia;
            RetornoSincronizarOcorrencia ret = new RetornoSincronizarOcorrencia();
            // Both dates arrive as app text, and a null from LerDataApp means the text could not
            // be read.
            DateTime? data = Extensoes.LerDataApp(o.pDataOcorrencia);
            DateTime? emissao = Extensoes.LerDataApp(o.pDtEmissao);
            // The document key follows ChaveConhecimento order. The number is cast to long, the
            // same type the document lookups in this code take for it.
            object[] chave = { o.pGrupo, o.pEmpresa, o.pFilial, o.pUnidade, o.pDiferenciadornumero, o.pSerie, (long)o.pNumero };
            // Checks run in order, and the first failure sets the message and skips the insert,
            // leaving sucesso unset. The occurrence date is required, but the issue date is
            // optional: an empty pDtEmissao passes, while a non-empty unreadable one fails as
            // "Data inválida." An invoice number of 0 means no invoice and skips the invoice
            // check. Otherwise the invoice must belong to the document. A null or empty issuer
            // matches any issuer, because @p8 = '' short-circuits that filter.
            if (data == null || (!string.IsNullOrEmpty(o.pDtEmissao) && emissao == null))
                ret.mensagem = "Data inválida.";
            else if (!Sql("SELECT 1 FROM conhecimento WHERE " + ChaveConhecimento, chave).Read())
                ret.mensagem = "Documento não encontrado.";
            else if (!Sql("SELECT 1 FROM ocorrencia WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2 AND utilizacoletaentrega", o.pGrupo, o.pEmpresa, o.pOcorrencia).Read())
                ret.mensagem = "Ocorrência não cadastrada para coleta/entrega.";
            else if (o.pNota != 0 && !Sql("SELECT 1 FROM conhecimento_notafiscal WHERE " + ChaveConhecimento + " AND numeronotafiscal = @p7 AND (@p8 = '' OR cnpjcpfcodigoemissor = @p8)",
                o.pGrupo, o.pEmpresa, o.pFilial, o.pUnidade, o.pDiferenciadornumero, o.pSerie, (long)o.pNumero, o.pNota, o.pCnpjCpfCodigoEmissor ?? "").Read())
                ret.mensagem = "Nota fiscal não pertence ao documento.";
            else
            {
                // Stores the validated values. A zero invoice number becomes SQL null, and
                // pEntregue and pPossuiImagem become true only when they equal 1.
                PgSqlDataReader dr = Sql("INSERT INTO conhecimento_ocorrencia (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, ocorrencia, tipodocumento, notafiscal, " +
                    "cnpjcpfcodigoemissor, dtemissaonotafiscal, chaveacesso, veiculo, motorista, dtocorrencia, latitude, longitude, entregue, observacao, altura, largura, comprimento, quantidade, possuiimagem) " +
                    "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17, @p18, @p19, @p20, @p21, @p22, @p23, @p24) RETURNING id",
                    o.pGrupo, o.pEmpresa, o.pFilial, o.pUnidade, o.pDiferenciadornumero, o.pSerie, (long)o.pNumero, o.pOcorrencia, o.pTipoDocumento, o.pNota == 0 ? (object)null : o.pNota,
                    o.pCnpjCpfCodigoEmissor, emissao, o.pChaveAcesso, o.pVeiculo, o.pMotorista, data, o.pLatitude, o.pLongitude, o.pEntregue == 1, o.pObservacao,
                    o.pAltura, o.pLargura, o.pComprimento, o.pQuantidade, o.pPossuiImagem == 1);
                // An INSERT with RETURNING yields one row, and its id becomes the codigo the app
                // receives.
                dr.Read();
                ret.codigo = Convert.ToInt32(dr["id"]);
                ret.sucesso = true;
                ret.mensagem = "Ocorrência registrada.";
            }
            // The answer is JSON on success and failure alike. On failure codigo is not set, and
            // mensagem holds the reason.
            return new JavaScriptSerializer().Serialize(ret);
        }

        /// <summary>
        /// Conhecimentos e notas fiscais do manifesto em aberto do motorista, em JSON (RetornoRetornarDocumentosComposicaoManifesto)
        /// </summary>
        public string RetornarDocumentosComposicaoManifestoAsJson(int pGrupo, int pEmpresa, string pCnpjCpfCodigo)
        {
            // documentos starts empty, so the JSON carries a list even when no open manifest
            // exists.
            RetornoRetornarDocumentosComposicaoManifesto ret = new RetornoRetornarDocumentosComposicaoManifesto { documentos = new List<DocumentoManifesto>() };
            // An open manifest has no closing date. If the driver has several, the most recently
            // issued one is used.
            PgSqlDataReader m = Sql("SELECT filial, unidade, diferenciadornumero, serie, numero, veiculo FROM manifesto " +
                "WHERE grupo = @p0 AND empresa = @p1 AND motorista = @p2 AND dtencerramento IS NULL ORDER BY dtemissao DESC LIMIT 1", pGrupo, pEmpresa, pCnpjCpfCodigo);
            if (!m.Read())
            {
                ret.mensagem = "Nenhum manifesto em aberto para o motorista.";
                return new JavaScriptSerializer().Serialize(ret);
            }
            // Manifest number and vehicle go at the top level. The manifest's key columns are
            // reused below to list its documents.
            ret.manifesto = Convert.ToInt64(m["numero"]);
            ret.veiculo = Convert.ToString(m["veiculo"]);
            // manifesto_documento links the manifest key to each document key through its
            // *documento columns. The LEFT JOIN keeps documents whose recipient has no cadastro
            // row, leaving nomedestinatario null.
            PgSqlDataReader dr = Sql("SELECT c.*, d.razaosocial AS nomedestinatario FROM manifesto_documento md " +
                "JOIN conhecimento c ON c.grupo = md.grupo AND c.empresa = md.empresa AND c.filial = md.filialdocumento AND c.unidade = md.unidadedocumento " +
                "AND c.diferenciadornumero = md.diferenciadornumerodocumento AND c.serie = md.seriedocumento AND c.numero = md.numerosequenciadocumento " +
                "LEFT JOIN cadastro d ON d.codigo = c.destinatario WHERE md.grupo = @p0 AND md.empresa = @p1 AND md.filial = @p2 AND md.unidade = @p3 " +
                "AND md.diferenciadornumero = @p4 AND md.serie = @p5 AND md.numero = @p6 ORDER BY c.filial, c.unidade, c.serie, c.numero",
                pGrupo, pEmpresa, m["filial"], m["unidade"], m["diferenciadornumero"], m["serie"], m["numero"]);
            while (dr.Read())
            {
                // Nullable text columns are read with "as string", so database nulls become null.
                // The converted key fields are reused to fetch this document's invoices.
                DocumentoManifesto doc = new DocumentoManifesto
                {
                    filial = Convert.ToInt32(dr["filial"]),
                    unidade = Convert.ToInt32(dr["unidade"]),
                    diferenciadorNumero = Convert.ToInt32(dr["diferenciadornumero"]),
                    serie = Convert.ToInt32(dr["serie"]),
                    numero = Convert.ToInt64(dr["numero"]),
                    dtEmissao = Data(dr["dtemissao"], "dd/MM/yyyy HH:mm:ss"),
                    chaveAcesso = dr["chaveacessocte"] as string,
                    remetente = dr["remetente"] as string,
                    destinatario = dr["destinatario"] as string,
                    nomeDestinatario = dr["nomedestinatario"] as string,
                    notas = new List<NotaFiscalManifesto>()
                };
                // Runs one invoice query per document, keyed by the same seven values. For
                // example, a manifest with 10 documents takes 12 queries in all: the manifest, the
                // document list and 10 invoice lists.
                PgSqlDataReader nf = Sql("SELECT * FROM conhecimento_notafiscal WHERE " + ChaveConhecimento + " ORDER BY cnpjcpfcodigoemissor, numeronotafiscal",
                    pGrupo, pEmpresa, doc.filial, doc.unidade, doc.diferenciadorNumero, doc.serie, doc.numero);
                while (nf.Read())
                    doc.notas.Add(new NotaFiscalManifesto
                    {
                        cnpjCpfCodigoEmissor = Convert.ToString(nf["cnpjcpfcodigoemissor"]),
                        numero = Convert.ToInt32(nf["numeronotafiscal"]),
                        serie = Convert.ToString(nf["serienotafiscal"]),
                        dtEmissao = Data(nf["dtemissao"], "dd/MM/yyyy"),
                        chaveAcesso = nf["chaveacesso"] as string
                    });
                ret.documentos.Add(doc);
            }
            // sucesso is set only after all documents are read. An open manifest with no documents
            // still succeeds, with an empty list.
            ret.sucesso = true;
            return new JavaScriptSerializer().Serialize(ret);
        }

        /// <summary>
        /// Conteúdo do arquivo binário gravado com o identificador, ou null se não existir
        /// </summary>
        public byte[] TesteBlob(int pId)
        {
            // Reads the arquivobinario table that integraArquivo writes to, returning null when no
            // row has this id.
            PgSqlDataReader dr = Sql("SELECT conteudo FROM arquivobinario WHERE id = @p0", pId);
            return dr.Read() ? (byte[])dr["conteudo"] : null;
        }

        /// <summary>
        /// Registra a saída (1) ou a chegada (2) do veículo com o odômetro informado pelo motorista
        /// </summary>
        public RetornoSaidaChegadaVeiculo saidaChegadaVeiculo(int pGrupo, int pEmpresa, string pCnpjCpfCodigo, string pVeiculo, int pOdometro, int pSaidaChegada)
        {
            RetornoSaidaChegadaVeiculo ret = new RetornoSaidaChegadaVeiculo();
            // The movement type must be 1 or 2, the vehicle must be active in the group and
            // company, and the driver must exist in cadastro. The first failing check sets the
            // message, and nothing is recorded.
            if (pSaidaChegada != 1 && pSaidaChegada != 2)
                ret.mensagem = "Informe 1 para saída ou 2 para chegada.";
            else if (!Sql("SELECT 1 FROM veiculo WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2 AND ativo", pGrupo, pEmpresa, pVeiculo).Read())
                ret.mensagem = "Veículo não encontrado.";
            else if (!Sql("SELECT 1 FROM cadastro WHERE codigo = @p0", pCnpjCpfCodigo).Read())
                ret.mensagem = "Motorista não encontrado.";
            else
            {
                // pSaidaChegada is stored as the number 1 or 2. RETURNING id gives the new
                // record's identifier, returned as codigo.
                PgSqlDataReader dr = Sql("INSERT INTO veiculo_saidachegada (grupo, empresa, veiculo, motorista, odometro, saidachegada) VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING id",
                    pGrupo, pEmpresa, pVeiculo, pCnpjCpfCodigo, pOdometro, pSaidaChegada);
                dr.Read();
                ret.codigo = Convert.ToInt32(dr["id"]);
                ret.sucesso = true;
                ret.mensagem = pSaidaChegada == 1 ? "Saída registrada." : "Chegada registrada.";
            }
            return ret;
        }

        /// <summary>
        /// Valor do parâmetro para o motorista (o do motorista prevalece sobre o da empresa), como XML de RetornoVerificaParametro
        /// </summary>
        public XmlDocument VerificaParametro(int pGrupo, int pEmpresa, string pMotorista, string pParametro)
        {
            // parametro is echoed back even when no value is found, so the caller can tell which
            // lookup it was.
            RetornoVerificaParametro ret = new RetornoVerificaParametro { parametro = pParametro };
            // Both the driver's own rows and company-wide rows (motorista = '') match. ORDER BY
            // motorista DESC puts a non-empty driver code before the empty string, so the driver's
            // value wins when present. For example, '' = 'N' and the driver = 'S' returns 'S'. A
            // null driver becomes '', so only the company value can match.
            PgSqlDataReader dr = Sql("SELECT valor FROM avamobile_parametro WHERE grupo = @p0 AND empresa = @p1 AND parametro = @p2 AND motorista IN (@p3, '') ORDER BY motorista DESC LIMIT 1",
                pGrupo, pEmpresa, pParametro, pMotorista ?? "");
            if (dr.Read())
            {
                ret.encontrado = true;
                ret.valor = dr["valor"] as string;
            }
            // XmlSerializer writes to text, and LoadXml parses that text into the returned
            // XmlDocument. When no row exists, encontrado is not set and valor stays null.
            StringWriter texto = new StringWriter();
            new XmlSerializer(typeof(RetornoVerificaParametro)).Serialize(texto, ret);
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(texto.ToString());
            return xml;
        }
    }
}
