using System.Collections.Generic;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Séries de documentos do grupo e empresa
    /// </summary>
    public class Serie : BaseBLL
    {
        private readonly List<string> colunas = new List<string>();

        /// <summary>
        /// Usa a conexão "default" da configuração
        /// </summary>
        public Serie() { }

        /// <summary>
        /// Restringe o próximo Select às colunas adicionadas (Serie_PK é a própria chave)
        /// </summary>
        public Serie AddColumn(Types.Enums.Columns.Serie pColuna)
        {
            colunas.Add(pColuna == Types.Enums.Columns.Serie.Serie_PK ? "serie" : pColuna.ToString().ToLower());
            return this;
        }

        /// <summary>
        /// A série; sem linha, uma série vazia
        /// </summary>
        public Types.Serie Select(int pGrupo, int pEmpresa, int pSerie)
        {
            string selecao = colunas.Count == 0 ? "*" : string.Join(", ", colunas);
            colunas.Clear();
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT " + selecao + " FROM serie WHERE grupo = @p0 AND empresa = @p1 AND serie = @p2", pGrupo, pEmpresa, pSerie);
            Types.Serie serie = new Types.Serie();
            if (dr.Read())
                serie.Sigla = NotaFiscalServico.Campo(dr, "sigla") as string;
            return serie;
        }
    }

    /// <summary>
    /// Mensagens dos lotes de exportação EDI
    /// </summary>
    public static class LoteExportacaoEdi
    {
        /// <summary>
        /// As inconsistências do lote, uma por linha
        /// </summary>
        public static string GeraMsgLote(Types.LoteExportacaoEdi pLote)
        {
            return "Inconsistências no arquivo:\r\n" + string.Join("\r\n", pLote.ChildLog);
        }
    }

    /// <summary>
    /// Arquivos trocados com a integradora de NFS-e, por nota e tipo (Types.NFSe.Enums.TipoArquivoNFSe)
    /// </summary>
    public static class NotaFiscalServico_ArquivoNFSe
    {
        /// <summary>
        /// O último envelope de emissão enviado
        /// </summary>
        public static System.Xml.XmlDocument PegarXmlEnvio(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT envio FROM notafiscalservico_arquivonfse " + NotaFiscalServico.Chave + " AND tipoarquivo = @p7 ORDER BY codigo DESC LIMIT 1",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, (int)Types.NFSe.Enums.TipoArquivoNFSe.Solicitacao);
            if (!dr.Read())
                throw new System.InvalidOperationException("Arquivo de envio da NFS-e não encontrado.");
            System.Xml.XmlDocument xml = new System.Xml.XmlDocument();
            xml.LoadXml((string)dr["envio"]);
            return xml;
        }

        public static void GravarArquivoEnvio(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero, string pConteudo, int pTipoArquivo)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "INSERT INTO notafiscalservico_arquivonfse (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, envio, tipoarquivo) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pConteudo, pTipoArquivo);
        }

        /// <summary>
        /// Guarda o retorno junto ao último envio do mesmo tipo
        /// </summary>
        public static void GravarArquivoRetorno(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero, string pConteudo, int pTipoArquivo)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE notafiscalservico_arquivonfse SET retorno = @p7, dtretorno = now() WHERE codigo = (SELECT max(codigo) FROM notafiscalservico_arquivonfse " +
                NotaFiscalServico.Chave + " AND tipoarquivo = @p8)",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pConteudo, pTipoArquivo);
        }
    }
}
