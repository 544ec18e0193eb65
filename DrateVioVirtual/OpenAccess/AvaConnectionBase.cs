using System;
using System.Configuration;

namespace DrateVio.Virtual.OpenAccess
{
    /// <summary>
    /// Base das conexões com o banco de dados
    /// </summary>
    public abstract class AvaConnectionBase
    {
        public string ProviderName { get; set; }

        public string ConnectionString { get; set; }

        /// <summary>
        /// Carrega a conexão "default" gravada criptografada pelo instalador no arquivo de configuração
        /// </summary>
        public static AvaConnection LoadFromConfigOrDefault(string pProduto, string pPastaLog)
        {
            ConnectionStringSettings config = ConfigurationManager.ConnectionStrings["default"];
            if (config == null || string.IsNullOrEmpty(config.ConnectionString))
                throw new ConfigurationErrorsException("Conexão \"default\" do " + pProduto + " não configurada.");

            return new AvaConnection(config.ProviderName, new Krypto().ConnectionStringDecrypt(config.ConnectionString));
        }
    }
}
