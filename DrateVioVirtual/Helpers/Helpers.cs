using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace DrateVio.Helpers
{
    /// <summary>
    /// Partes da string de conexão (Host, Port, Database, User Id, Password); Porta nula quando não informada
    /// </summary>
    public class hConnectionString
    {
        public string Servidor { get; private set; }
        public string Porta { get; private set; }
        public string NomeBanco { get; private set; }
        public string Usuario { get; private set; }
        public string Senha { get; private set; }

        public hConnectionString(string pProviderName, string pConnectionString)
        {
            DbConnectionStringBuilder cs = new DbConnectionStringBuilder { ConnectionString = pConnectionString };
            Servidor = Valor(cs, "host", "server");
            Porta = Valor(cs, "port");
            NomeBanco = Valor(cs, "database");
            Usuario = Valor(cs, "user id", "username", "user");
            Senha = Valor(cs, "password");
        }

        private static string Valor(DbConnectionStringBuilder pCs, params string[] pChaves)
        {
            object valor = null;
            foreach (string chave in pChaves)
                if (pCs.TryGetValue(chave, out valor))
                    break;
            return Convert.ToString(valor);
        }
    }

    /// <summary>
    /// Fontes de dados ODBC da máquina
    /// </summary>
    public class hOdbcDataSource
    {
        /// <summary>
        /// Nomes dos drivers ODBC instalados: as seções do odbcinst.ini do unixODBC (pasta em ODBCSYSINI, ou /etc)
        /// </summary>
        public List<string> GetDriverNames()
        {
            string ini = Path.Combine(Environment.GetEnvironmentVariable("ODBCSYSINI") ?? "/etc", "odbcinst.ini");
            if (!File.Exists(ini))
                return new List<string>();
            return File.ReadAllLines(ini).Select(l => l.Trim()).Where(l => l.StartsWith("[") && l.EndsWith("]") && l != "[ODBC]")
                .Select(l => l.Substring(1, l.Length - 2)).ToList();
        }
    }

    /// <summary>
    /// Ambiente de execução
    /// </summary>
    public static class Ambiente
    {
        /// <summary>
        /// Pasta da aplicação (raiz do site ou pasta do executável)
        /// </summary>
        public static DirectoryInfo AppDirectory
        {
            get { return new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); }
        }
    }
}
