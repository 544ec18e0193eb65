using System;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Base das regras de negócio. A conexão é aberta a cada comando (ou pela transação de AvaConnection), então não há o que liberar.
    /// </summary>
    public abstract class BaseBLL : IDisposable
    {
        public AvaConnection Conexao { get; private set; }

        protected BaseBLL(AvaConnection pConexao)
        {
            Conexao = pConexao;
        }

        /// <summary>
        /// Sem conexão: usa a da transação aberta nesta thread, ou a conexão "default" da configuração
        /// </summary>
        protected BaseBLL()
            : this(AvaConnection.EmTransacao ?? AvaConnectionBase.LoadFromConfigOrDefault("DrateVio", "Log"))
        {
        }

        /// <summary>
        /// Executa o SQL na conexão desta regra de negócio (valores como @p0, @p1, ...)
        /// </summary>
        protected PgSqlDataReader Sql(string pSql, params object[] pParametros)
        {
            return DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao, pSql, pParametros);
        }

        public void Dispose()
        {
        }
    }
}
