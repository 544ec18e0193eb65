using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Devart.Data.PostgreSql;
using DrateVio.AvaMobile;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// The test database (scripts/test.sh creates it from db/), reached as the program reaches it:
    /// the installer writes the encrypted connection into a web root's Web.config, and that entry
    /// becomes this test domain's "default" connection, read by AvaConnection.LoadFromConfigOrDefault.
    /// </summary>
    public static class Banco
    {
        public static readonly string Porta = Environment.GetEnvironmentVariable("DRATEVIO_PGPORT") ?? "55432";
        public static readonly string Nome = Environment.GetEnvironmentVariable("DRATEVIO_DB") ?? "dratevio_test";
        private static readonly Lazy<AvaConnection> conexao = new Lazy<AvaConnection>(Configurar);

        public static AvaConnection Conexao { get { return conexao.Value; } }

        /// <summary>Runs ProjectInstaller.Install for a copy of the web root's Web.config in a new folder; returns that folder.</summary>
        public static string Instalar(params string[] pParametros)
        {
            string raiz = Path.Combine(Path.GetTempPath(), "dratevio-web-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(raiz, "bin"));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web.Config"), Path.Combine(raiz, "Web.Config"));
            // Mono's InstallContext(string, string[]) lower-cases the command line, so the parameters are set as installutil passes them
            InstallContext contexto = new InstallContext();
            foreach (string parametro in pParametros)
                contexto.Parameters[parametro.Split('=')[0]] = parametro.Substring(parametro.IndexOf('=') + 1);
            contexto.Parameters["assemblypath"] = Path.Combine(raiz, "bin", "AvaMobile.dll");
            new ProjectInstaller { Context = contexto }.Install(new Hashtable());
            return raiz;
        }

        public static ConnectionStringSettings ConexaoGravada(string pRaiz)
        {
            return ConfigurationHelper.OpenWebConfigFile(Path.Combine(pRaiz, "Web.Config")).ConnectionStrings.ConnectionStrings["default"];
        }

        private static AvaConnection Configurar()
        {
            // Outside the default AppDomain, Mono's System.Web moves ConfigurationManager over to the web configuration
            // (machine-wide only) when HttpRuntime is first touched, e.g. by a SOAP client: touch it now, keep this domain's.
            FieldInfo sistema = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            object configuracao = sistema?.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(System.Web.HttpRuntime).TypeHandle);
            sistema?.SetValue(null, configuracao);
            ConnectionStringSettings gravada = ConexaoGravada(Instalar("DbHost=127.0.0.1", "DbPort=" + Porta, "DbName=" + Nome));
            Configuration config = ConfigurationHelper.OpenWebConfigFile(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.ConnectionStrings.ConnectionStrings.Remove("default");
            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("default", gravada.ConnectionString, gravada.ProviderName));
            config.Save();
            ConfigurationManager.RefreshSection("connectionStrings");
            return AvaConnectionBase.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");
        }

        /// <summary>Runs test SQL (values as @p0, @p1, ...) and returns the buffered reader.</summary>
        public static PgSqlDataReader Sql(string pSql, params object[] pParametros)
        {
            return DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao, pSql, pParametros);
        }

        public static object Valor(string pSql, params object[] pParametros)
        {
            PgSqlDataReader dr = Sql(pSql, pParametros);
            dr.Read();
            return dr["valor"];
        }

        /// <summary>A CPF no other test uses, registered as a person.</summary>
        public static string NovoCadastro()
        {
            string cpf = (Guid.NewGuid().GetHashCode() & 0x7fffffff).ToString("00000000000");
            Sql("INSERT INTO cadastro (codigo, razaosocial) VALUES (@p0, @p1)", cpf, "Motorista " + cpf);
            return cpf;
        }
    }
}
