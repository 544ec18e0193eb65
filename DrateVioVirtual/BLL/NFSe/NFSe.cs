/*
 * Reads and updates the notafiscalservico row for the NFS-e, always located by grupo, empresa,
 * filial, unidade, diferenciadornumero, serie and numero, in that order, filling @p0 to @p6 of
 * BLL.NotaFiscalServico.Chave. NotaFiscalServico answers read-only questions through its shared
 * Ler helper and returns "" for "nothing to report". SituacaoNFSe sets situacaonfse to 1, 3 or 4,
 * and COALESCE keeps stored values wherever an argument is null. MIGRATE builds the XML Envio
 * document for the RPS and records missing data in the returned lote's ChildLog instead of
 * failing.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL.NFSe
{
    /// <summary>
    /// Regras da NFS-e sobre a nota fiscal de serviço
    /// </summary>
    public class NotaFiscalServico : BaseBLL
    {
        public NotaFiscalServico(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Chave de acesso da NFS-e autorizada (o código de verificação da prefeitura); vazio sem autorização
        /// </summary>
        public string PegarChaveAcessoNFSe(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // Only codigoverificacao is selected; a missing row or a NULL column both give "".
            PgSqlDataReader dr = Ler(Conexao, "codigoverificacao", pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
            return dr.Read() ? Convert.ToString(dr["codigoverificacao"]) : "";
        }

        /// <summary>
        /// Mensagem que impede a emissão (nota inexistente ou cancelada); vazio quando pode ser emitida
        /// </summary>
        public string ValidarSolicitacaoEmissao(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // Emission and cancellation share the same Validar, so for the same row they return
            // the same message.
            return Validar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
        }

        /// <summary>
        /// Mensagem que impede o cancelamento (nota inexistente ou já cancelada); vazio quando pode ser cancelada
        /// </summary>
        public string ValidarSolicitacaoCancelamento(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            return Validar(pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
        }

        /// <summary>
        /// "" means the request may go on; a missing row or cancelado = true return the text shown
        /// to the caller.
        /// </summary>
        private string Validar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            PgSqlDataReader dr = Ler(Conexao, "cancelado", pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
            if (!dr.Read())
                return "Nota fiscal de serviço não encontrada.";
            // The unboxing cast needs a non-null cancelado; a DBNull value does not cast to bool.
            return (bool)dr["cancelado"] ? "Nota fiscal de serviço cancelada." : "";
        }

        /// <summary>
        /// pColunas is written straight into the SQL text, and the shown callers pass fixed column
        /// names. pChave must hold the seven key values in key order.
        /// </summary>
        internal static PgSqlDataReader Ler(AvaConnection pConexao, string pColunas, params object[] pChave)
        {
            return DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "SELECT " + pColunas + " FROM notafiscalservico " + BLL.NotaFiscalServico.Chave, pChave);
        }
    }

    /// <summary>
    /// Mudanças de situação da NFS-e na nota (1 aguardando processamento, 3 autorizada, 4 cancelada)
    /// </summary>
    public static class SituacaoNFSe
    {
        /// <summary>
        /// Marca a NFS-e autorizada; os valores nulos mantêm o que a nota já tem
        /// </summary>
        public static void Autorizado(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero,
            string numeroRPS = null, string numeroNFSe = null, string protocoloEnvio = null, string protocolo = null, DateTime? dataAutorizacao = null,
            string codSituacao = null, string descSituacao = null, string codVerificacao = null)
        {
            // The key uses @p0 to @p6, and the optional values start at @p7. dtautorizacao takes
            // the given date, otherwise keeps the stored one, otherwise uses now(). A first call
            // without a date therefore stamps the current time, and later calls without a date
            // keep it.
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE notafiscalservico SET situacaonfse = 3, numerorps = COALESCE(@p7, numerorps), numeronfse = COALESCE(@p8, numeronfse), " +
                "protocoloenvio = COALESCE(@p9, protocoloenvio), protocolo = COALESCE(@p10, protocolo), dtautorizacao = COALESCE(@p11, dtautorizacao, now()), " +
                "codsituacao = COALESCE(@p12, codsituacao), descsituacao = COALESCE(@p13, descsituacao), codigoverificacao = COALESCE(@p14, codigoverificacao) " + BLL.NotaFiscalServico.Chave,
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, numeroRPS, numeroNFSe, protocoloEnvio, protocolo, dataAutorizacao, codSituacao, descSituacao, codVerificacao);
        }

        /// <summary>
        /// Marca a NFS-e enviada e aguardando o processamento da prefeitura
        /// </summary>
        public static void AguardandoProcessamento(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero,
            string protocoloEnvio = null)
        {
            // Only the status and, when given, protocoloenvio change.
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE notafiscalservico SET situacaonfse = 1, protocoloenvio = COALESCE(@p7, protocoloenvio) " + BLL.NotaFiscalServico.Chave,
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, protocoloEnvio);
        }

        /// <summary>
        /// Only situacaonfse becomes 4; protocols, numbers and the verification code stay as
        /// stored.
        /// </summary>
        public static void Cancelada(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "UPDATE notafiscalservico SET situacaonfse = 4 " + BLL.NotaFiscalServico.Chave,
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
        }
    }

    /// <summary>
    /// Arquivos da integradora Migrate (InvoiCy)
    /// </summary>
    public static class MIGRATE
    {
        /// <summary>
        /// Monta o documento de emissão do RPS a partir da nota, da unidade (prestador), da série e do tomador;
        /// o que faltar para a NFS-e vai para o ChildLog do lote. Lança exceção quando a nota não existe.
        /// </summary>
        public static Types.LoteExportacaoEdi GeraArquivo_Envio(AvaConnection pConexao, out string pDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            // The LEFT JOINs keep the note row even without a matching series, unit or tomador.
            // Those columns then come back NULL and trigger the ChildLog checks below.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT n.*, s.sigla, u.cnpj, u.razaosocial AS prestador, u.inscricaomunicipal, u.codigomunicipio AS municipioprestador, c.razaosocial AS tomadornome " +
                "FROM notafiscalservico n LEFT JOIN serie s ON s.grupo = n.grupo AND s.empresa = n.empresa AND s.serie = n.serie " +
                "LEFT JOIN unidade u ON u.grupo = n.grupo AND u.empresa = n.empresa AND u.filial = n.filial AND u.unidade = n.unidade " +
                "LEFT JOIN cadastro c ON c.codigo = n.tomador WHERE n.grupo = @p0 AND n.empresa = @p1 AND n.filial = @p2 AND n.unidade = @p3 " +
                "AND n.diferenciadornumero = @p4 AND n.serie = @p5 AND n.numero = @p6",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
            // A missing note is the only case that throws; every other gap is only logged.
            if (!dr.Read())
                throw new InvalidOperationException("Nota fiscal de serviço não encontrada.");

            Types.LoteExportacaoEdi lote = new Types.LoteExportacaoEdi();
            // Convert.ToString maps null to "", so absent columns compare equal to "" in the
            // checks.
            Func<string, string> texto = c => Convert.ToString(BLL.NotaFiscalServico.Campo(dr, c));
            // ?? 0m covers a null value; a zero value then fails the check below.
            decimal valor = Convert.ToDecimal(BLL.NotaFiscalServico.Campo(dr, "valorservico") ?? 0m);
            decimal aliquota = Convert.ToDecimal(BLL.NotaFiscalServico.Campo(dr, "aliquotaiss") ?? 0m);
            string tomador = texto("tomador");
            // These checks do not stop generation, so the XML is still built and has empty
            // elements where data is missing.
            if (texto("sigla") == "")
                lote.ChildLog.Add("Série não cadastrada.");
            if (texto("cnpj") == "" || texto("inscricaomunicipal") == "")
                lote.ChildLog.Add("Prestador (unidade) sem CNPJ ou inscrição municipal.");
            if (texto("tomadornome") == "")
                lote.ChildLog.Add("Tomador não informado ou não cadastrado.");
            if (valor <= 0)
                lote.ChildLog.Add("Valor dos serviços não informado.");
            if (texto("discriminacao") == "" || texto("itemlistaservico") == "")
                lote.ChildLog.Add("Discriminação ou item da lista de serviços não informado.");

            // Invariant culture with two decimals: 1234.5 becomes "1234.50" whatever the server's
            // locale.
            Func<decimal, string> num = v => v.ToString("0.00", CultureInfo.InvariantCulture);
            // ValISS is valor × aliquota / 100, rounded to 2 places: 1000 at 2.5 gives 25.00.
            // Math.Round uses banker's rounding, so 0.125 becomes 0.12. A tomador of exactly 11
            // characters is sent as TomaCPF, and any other length as TomaCNPJ. dtemissao must be
            // non-null for the DateTime cast. DisableFormatting writes the XML on a single line.
            pDocumento = new XElement("Envio",
                new XElement("ModeloDocumento", "NFSe"),
                new XElement("Versao", "1.00"),
                new XElement("RPS",
                    new XElement("RPSNumero", pNumero),
                    new XElement("RPSSerie", texto("sigla")),
                    new XElement("RPSTipo", 1),
                    new XElement("dEmis", ((DateTime)dr["dtemissao"]).ToString("yyyy-MM-ddTHH:mm:ss")),
                    new XElement("tpAmb", texto("ambienteemissaonfse")),
                    new XElement("Prestador",
                        new XElement("CNPJ_prest", texto("cnpj")),
                        new XElement("xNome", texto("prestador")),
                        new XElement("IM", texto("inscricaomunicipal")),
                        new XElement("cMun", texto("municipioprestador"))),
                    new XElement("Tomador",
                        new XElement(tomador.Length == 11 ? "TomaCPF" : "TomaCNPJ", tomador),
                        new XElement("TomaRazaoSocial", texto("tomadornome"))),
                    new XElement("Servico",
                        new XElement("Valores",
                            new XElement("ValServicos", num(valor)),
                            new XElement("ValISS", num(Math.Round(valor * aliquota / 100, 2))),
                            new XElement("ValAliqISS", num(aliquota))),
                        new XElement("IteListServico", texto("itemlistaservico")),
                        new XElement("Discriminacao", texto("discriminacao")),
                        new XElement("cMun", texto("codigomunicipio"))))).ToString(SaveOptions.DisableFormatting);
            // The caller gets the XML through pDocumento and must check lote.ChildLog before
            // treating it as complete.
            return lote;
        }
    }
}
