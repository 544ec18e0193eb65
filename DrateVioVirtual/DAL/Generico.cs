using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.DAL
{
    public static class Generico
    {
        /// <summary>
        /// Executa o SQL e devolve o leitor com todas as linhas já lidas.
        /// Os valores de pParametros entram no SQL como @p0, @p1, ...
        /// </summary>
        public static T SelectByQueryString<T>(AvaConnection pConexao, string pSql, params object[] pParametros) where T : PgSqlDataReader
        {
            return (T)pConexao.Executar(pSql, pParametros, leitor => new PgSqlDataReader(leitor));
        }
    }
}
