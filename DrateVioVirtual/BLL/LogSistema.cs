using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Registro de uso dos serviços no log do sistema
    /// </summary>
    public static class LogSistema
    {
        /// <summary>
        /// Grava uma consulta: tipo do log, método que a pediu, dados da solicitação e descrição
        /// </summary>
        public static void GeraLogConsultas(AvaConnection pConexao, int pTipo, string pMetodo, string pSolicitacao, string pDescricao)
        {
            DAL.Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(pConexao,
                "INSERT INTO logsistema (tipo, metodo, solicitacao, descricao) VALUES (@p0, @p1, @p2, @p3)",
                pTipo, pMetodo, pSolicitacao, pDescricao);
        }
    }
}
