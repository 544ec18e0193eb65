using System;
using System.Collections;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Devart.Data.PostgreSql;
using DrateVio.AvaMobile;
using DrateVio.Virtual.OpenAccess;
using Xunit;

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
        public static readonly string Http = Environment.GetEnvironmentVariable("DRATEVIO_HTTP_PORT") ?? "8080";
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

        /// <summary>
        /// This domain's configuration file (App.config) as the web root's Web.Config: the installer's "default" connection,
        /// and the settings with the stand-ins' port 8080 changed to DRATEVIO_HTTP_PORT.
        /// </summary>
        private static AvaConnection Configurar()
        {
            // Mono: the first use of System.Web's HttpRuntime (a SOAP client makes it) moves ConfigurationManager over to
            // machine.config alone, outside a web host: let it happen now, then read this domain's file again
            RuntimeHelpers.RunClassConstructor(typeof(System.Web.HttpRuntime).TypeHandle);
            ConnectionStringSettings gravada = ConexaoGravada(Instalar("DbHost=127.0.0.1", "DbPort=" + Porta, "DbName=" + Nome));
            Configuration config = ConfigurationHelper.OpenWebConfigFile(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.ConnectionStrings.ConnectionStrings.Remove("default");
            config.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("default", gravada.ConnectionString, gravada.ProviderName));
            foreach (KeyValueConfigurationElement e in config.AppSettings.Settings)
                e.Value = e.Value.Replace(":8080/", ":" + Http + "/");
            config.Save();
            Reler();
            AvaConnection conexao = AvaConnectionBase.LoadFromConfigOrDefault("AvaMobile", @"AvaMobile\Log");
            // the stand-ins' addresses that db/ writes with port 8080
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(conexao, "UPDATE estado_parametrodocumentoeletronico SET " +
                "urlwebservicedocumentoeletronicoproducao = replace(urlwebservicedocumentoeletronicoproducao, ':8080/', @p0), " +
                "urlwebservicedocumentoeletronicohomologacao = replace(urlwebservicedocumentoeletronicohomologacao, ':8080/', @p0)", ":" + Http + "/");
            return conexao;
        }

        /// <summary>Sets a setting of this domain's configuration file (null removes it).</summary>
        public static void Ajuste(string pChave, string pValor)
        {
            Configuration config = ConfigurationHelper.OpenWebConfigFile(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            config.AppSettings.Settings.Remove(pChave);
            if (pValor != null)
                config.AppSettings.Settings.Add(pChave, pValor);
            config.Save();
            Reler();
        }

        // Mono's RefreshSection keeps what it read first: a new configuration system reads the file again
        private static void Reler()
        {
            typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null,
                Activator.CreateInstance(typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true));
        }

        /// <summary>Serial of the certificate with private key that scripts/certificado.sh puts in the user's store.</summary>
        public static string Certificado()
        {
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            try { return store.Certificates.Find(X509FindType.FindBySubjectName, "DrateVio_Certificado", false)[0].SerialNumber; }
            finally { store.Close(); }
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

        /// <summary>Runs pAcao while the table is renamed away (a database failure); returns what the services wrote to the trace log.</summary>
        public static string SemTabela(string pTabela, Action pAcao)
        {
            StringWriter log = new StringWriter();
            TextWriterTraceListener ouvinte = new TextWriterTraceListener(log);
            Trace.Listeners.Add(ouvinte);
            Sql("ALTER TABLE " + pTabela + " RENAME TO " + pTabela + "_fora");
            try { pAcao(); }
            finally { Sql("ALTER TABLE " + pTabela + "_fora RENAME TO " + pTabela); Trace.Listeners.Remove(ouvinte); }
            ouvinte.Flush();
            return log.ToString();
        }

        /// <summary>Runs pAcao under the invariant culture, as on a server outside pt-BR.</summary>
        public static void ForaDoPtBR(Action pAcao)
        {
            System.Globalization.CultureInfo cultura = System.Threading.Thread.CurrentThread.CurrentCulture;
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            try { pAcao(); }
            finally { System.Threading.Thread.CurrentThread.CurrentCulture = cultura; }
        }

        /// <summary>A CPF no other test uses, registered as a person.</summary>
        public static string NovoCadastro()
        {
            string cpf = (Guid.NewGuid().GetHashCode() & 0x7fffffff).ToString("00000000000");
            Sql("INSERT INTO cadastro (codigo, razaosocial) VALUES (@p0, @p1)", cpf, "Motorista " + cpf);
            return cpf;
        }
    }

    /// <summary>
    /// Every test class is in this collection: Banco configures the test domain before the first test (as the installer
    /// does before the web services run), and no test reads Mono's configuration while it is set up.
    /// </summary>
    [CollectionDefinition("Banco")]
    public class BancoColecao : ICollectionFixture<BancoColecao.Configuracao>
    {
        public class Configuracao
        {
            public Configuracao() { Assert.NotNull(Banco.Conexao); }
        }
    }
}
