/*
 * Builds a semicolon-separated connection string from the settable properties, in the order Host,
 * Port, User Id, Password, Database. ParametrosAdicionais is appended only when it is non-empty.
 * ProviderName is set once in the constructor and is not part of the output.
 */
using System.Text;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Monta a string de conexão no formato do provedor (Devart)
    /// </summary>
    public class ConnectionString
    {
        public ConnectionString(string pProviderName)
        {
            ProviderName = pProviderName;
        }

        public string ProviderName { get; private set; }
        public string Servidor { get; set; }
        public int Porta { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
        public string NomeBanco { get; set; }
        public string ParametrosAdicionais { get; set; }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // Null properties become empty values. For example, Servidor null and Porta 0 give
            // "Host=;Port=0;...".
            sb.AppendFormat("Host={0};Port={1};User Id={2};Password={3};Database={4}", Servidor, Porta, Usuario, Senha, NomeBanco);
            if (!string.IsNullOrEmpty(ParametrosAdicionais))
                sb.Append(";").Append(ParametrosAdicionais);
            return sb.ToString();
        }
    }
}
