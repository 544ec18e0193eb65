using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    public static class Generico
    {
        /// <summary>
        /// Codificação do cliente informada pelo servidor (ex.: UTF8)
        /// </summary>
        public static string GetDBClientEncoding(AvaConnection pConexao)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "SHOW client_encoding");
            dr.Read();
            return dr["client_encoding"].ToString();
        }

        /// <summary>
        /// Abre e fecha uma conexão; lança a exceção do provedor quando não conecta
        /// </summary>
        public static void TentaConectar(AvaConnection pConexao)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "SELECT 1");
        }

        /// <summary>
        /// Data e hora do servidor de banco de dados
        /// </summary>
        public static System.DateTime DataHoraServidor(AvaConnection pConexao)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "SELECT localtimestamp AS agora");
            dr.Read();
            return (System.DateTime)dr["agora"];
        }
    }
}
