using System;
using System.Data.Common;
using Npgsql;

namespace DrateVio.Virtual.OpenAccess
{
    /// <summary>
    /// Conexão com o banco PostgreSQL; dentro de uma transação todos os comandos usam a mesma conexão
    /// </summary>
    public class AvaConnection : AvaConnectionBase
    {
        private NpgsqlConnection conexaoTransacao;
        private NpgsqlTransaction transacao;
        [ThreadStatic]
        private static AvaConnection emTransacao;

        /// <summary>
        /// Conexão com transação aberta nesta thread (ou null): as regras de negócio criadas sem conexão entram nela
        /// </summary>
        public static AvaConnection EmTransacao
        {
            get { return emTransacao; }
        }

        public AvaConnection(string providerName, string connectionString)
        {
            ProviderName = providerName;
            ConnectionString = connectionString;
        }

        public bool InTransaction
        {
            get { return transacao != null; }
        }

        public void BeginTransaction()
        {
            if (InTransaction)
                throw new InvalidOperationException("Já existe uma transação aberta.");
            conexaoTransacao = Abrir();
            transacao = conexaoTransacao.BeginTransaction();
            emTransacao = this;
        }

        public void CommitTransaction()
        {
            FinalizarTransacao(true);
        }

        public void RollbackTransaction()
        {
            FinalizarTransacao(false);
        }

        private void FinalizarTransacao(bool confirmar)
        {
            if (!InTransaction)
                throw new InvalidOperationException("Não existe transação aberta.");
            try
            {
                if (confirmar)
                    transacao.Commit();
                else
                    transacao.Rollback();
            }
            finally
            {
                conexaoTransacao.Dispose();
                conexaoTransacao = null;
                transacao = null;
                if (emTransacao == this)
                    emTransacao = null;
            }
        }

        /// <summary>
        /// Executa o comando e devolve o resultado da função de leitura; fora de transação a conexão é aberta e fechada aqui
        /// </summary>
        public T Executar<T>(string pSql, object[] pParametros, Func<DbDataReader, T> pLeitura)
        {
            NpgsqlConnection conexao = InTransaction ? conexaoTransacao : Abrir();
            try
            {
                using (NpgsqlCommand comando = new NpgsqlCommand(pSql, conexao, transacao))
                {
                    for (int i = 0; i < pParametros.Length; i++)
                        comando.Parameters.AddWithValue("p" + i, pParametros[i] ?? DBNull.Value);
                    using (DbDataReader leitor = comando.ExecuteReader())
                        return pLeitura(leitor);
                }
            }
            finally
            {
                if (!InTransaction)
                    conexao.Dispose();
            }
        }

        /// <summary>
        /// Abre uma conexão Npgsql; palavras-chave próprias do provedor Devart (como Unicode) ficam de fora
        /// </summary>
        private NpgsqlConnection Abrir()
        {
            DbConnectionStringBuilder origem = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            NpgsqlConnectionStringBuilder destino = new NpgsqlConnectionStringBuilder();
            foreach (string chave in origem.Keys)
                if (!chave.Equals("unicode", StringComparison.OrdinalIgnoreCase))
                    destino[chave] = origem[chave];
            NpgsqlConnection conexao = new NpgsqlConnection(destino.ConnectionString);
            conexao.Open();
            return conexao;
        }
    }
}
