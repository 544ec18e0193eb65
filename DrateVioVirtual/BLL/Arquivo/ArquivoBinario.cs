using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL.Arquivo
{
    /// <summary>
    /// Arquivos binários guardados no banco
    /// </summary>
    public class ArquivoBinario : BaseBLL
    {
        public ArquivoBinario(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Guarda (ou substitui) o PDF da NFS-e da nota no tipo informado (1 DANFSe exportada, 10 DANFSe gerada)
        /// </summary>
        public void insertPDFNotaFiscalServico(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero, int pTipo, byte[] pDados)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "INSERT INTO notafiscalservico_arquivobinario VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8) " +
                "ON CONFLICT (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipo) DO UPDATE SET dados = EXCLUDED.dados, dtinclusao = now()",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pTipo, pDados);
        }
    }
}
