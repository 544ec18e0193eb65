/*
 * Installer component run by the .NET installation framework that writes the service's database
 * connection into its Web.Config. Install reads DbHost, DbPort, DbName and, optionally, DbUser and
 * DbPassword from the install parameters. It rejects missing or non-numeric values with
 * InstallException and builds a connection string for the PostgreSQL provider. It then replaces
 * every connection string in the Web.Config one directory above the assembly with a single
 * encrypted entry named default. Finally it changes that directory's permissions. The remaining
 * overrides only defer to the base Installer.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.Security.AccessControl;
using System.Text.RegularExpressions;

namespace DrateVio.AvaMobile
{
    /// <summary>
    /// Instalador do AvaMobile
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        /// <summary>
        /// Provider name used by the connection string builder, by the stored
        /// ConnectionStringSettings entry and by the connection test.
        /// </summary>
        private string providerName = "Devart.Data.PostgreSql";
        private string productName = "AvaMobile";

        /// <summary>
        /// Construtor
        /// </summary>
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
        }

        /// <summary>
        /// Grava a conexão com o banco de dados no Web.Config
        /// </summary>
        /// <param name="stateSaver">Estado da instalação</param>
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // Parâmetros informados na instalação (DbUser e DbPassword opcionais: postgres, sem senha)
            bool testarConexao = false;
            string servidor = Context.Parameters["DbHost"];
            string porta = Context.Parameters["DbPort"];
            string nomeBanco = Context.Parameters["DbName"];
            // Non-digits are stripped before validation, so a DbPort of "5432 " becomes "5432"; a
            // port made only of non-digits ends up empty and is rejected by the missing-port
            // check.
            if (!string.IsNullOrEmpty(porta))
                porta = Regex.Replace(porta, "[^0-9]", "");

            // Valida os parâmetros
            if (string.IsNullOrEmpty(servidor))
                throw new InstallException("Servidor de banco de dados não informado.");
            if (string.IsNullOrEmpty(porta))
                throw new InstallException("Porta para conexão com o banco de dados não informada.");
            if (!Regex.IsMatch(porta, "^[0-9]+$"))
                throw new InstallException("Porta para conexão com o banco de dados informada é inválida. " + porta);
            if (string.IsNullOrEmpty(nomeBanco))
                throw new InstallException("Nome do banco do dados não informado.");

            // Monta a string de conexão
            DrateVio.Virtual.Util.ConnectionString conexao = new DrateVio.Virtual.Util.ConnectionString(providerName);
            conexao.Servidor = servidor;
            conexao.Porta = Convert.ToInt32(porta);
            // DbUser falls back to postgres when absent or empty, and a missing DbPassword becomes
            // an empty password.
            conexao.Usuario = string.IsNullOrEmpty(Context.Parameters["DbUser"]) ? "postgres" : Context.Parameters["DbUser"];
            conexao.Senha = Context.Parameters["DbPassword"] ?? "";
            // Pooling=false is added to every generated connection string.
            conexao.ParametrosAdicionais = "Pooling=false";

            // Abre o Web.Config do diretório de instalação
            string diretorio = Path.Combine(Path.GetDirectoryName(Context.Parameters["assemblypath"]), "..");
            // The Web.Config opened sits one directory above the installed assembly, so an
            // assembly at ...\site\bin\x.dll leads to ...\site\Web.Config.
            Configuration configuracao = DrateVio.Virtual.OpenAccess.ConfigurationHelper.OpenWebConfigFile(Path.Combine(new DirectoryInfo(diretorio).FullName, "Web.Config"));
            // Clearing first leaves default as the only connection string once the file is saved.
            configuracao.ConnectionStrings.ConnectionStrings.Clear();

            conexao.NomeBanco = nomeBanco;
            string stringConexao = conexao.ToString();

            if (testarConexao)
                TentaConectar(stringConexao);

            // Grava a conexão criptografada
            DrateVio.Virtual.OpenAccess.Krypto krypto = new DrateVio.Virtual.Util.Krypto();
            // Only the encrypted form is written to the file.
            string stringCriptografada = krypto.ConnectionStringEncrypt(stringConexao);
            configuracao.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("default", stringCriptografada, providerName));
            configuracao.Save();

            // Define as permissões do diretório
            DrateVio.Virtual.Util.SecurityHelper.RemoveAll(diretorio);
            // Runs after RemoveAll on the same directory, so the Everyone ReadAndExecute grant is
            // the last permission change made.
            DrateVio.Virtual.Util.SecurityHelper.SetDirectorySecurityForEveryone(diretorio, FileSystemRights.ReadAndExecute);
        }

        /// <summary>
        /// Testa a conexão com o banco de dados
        /// </summary>
        /// <param name="pConnectionString">String de conexão</param>
        private void TentaConectar(string pConnectionString)
        {
            try
            {
                // Any failure here becomes one InstallException with a generic message, which
                // aborts the installation; the original exception is not kept.
                DrateVio.Virtual.BLL.Generico.TentaConectar(new DrateVio.Virtual.OpenAccess.AvaConnection(providerName, pConnectionString));
            }
            catch (Exception)
            {
                throw new InstallException("Não foi possível conectar no banco de dados utilizando os dados informados.");
            }
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
