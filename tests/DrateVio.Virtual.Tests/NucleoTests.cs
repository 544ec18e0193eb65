/*
 * Checks the installer's database settings and the connection it writes. Banco.Instalar runs the
 * install with key=value parameters and returns the install root. Banco.ConexaoGravada reads back
 * the stored connection, whose string is encrypted and uses the Devart PostgreSQL provider.
 * Missing or non-numeric parameters raise InstallException with a message naming what is absent.
 */
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using DrateVio.Virtual.OpenAccess;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class NucleoTests
    {
        [Fact]
        public void Install_WritesEncryptedConnectionThatLoadingOpens()
        {
            // The port carries a trailing letter, yet the decrypted string holds only the numeric
            // port. The theory below shows that an all-letter port is refused.
            string raiz = Banco.Instalar("DbHost=127.0.0.1", "DbPort=" + Banco.Porta + "a", "DbName=" + Banco.Nome);
            var gravada = Banco.ConexaoGravada(raiz);

            Assert.Equal("Devart.Data.PostgreSql", gravada.ProviderName);
            Assert.DoesNotContain("Host", gravada.ConnectionString);
            string texto = new Util.Krypto().ConnectionStringDecrypt(gravada.ConnectionString);
            // Without DbUser or DbPassword, the user defaults to postgres with an empty password,
            // and pooling is off.
            Assert.Equal("Host=127.0.0.1;Port=" + Banco.Porta + ";User Id=postgres;Password=;Database=" + Banco.Nome + ";Pooling=false", texto);
            // stat reports mode 755 for the install root.
            Assert.Equal("755", Process.Start(new ProcessStartInfo("stat", "-c %a " + raiz) { RedirectStandardOutput = true, UseShellExecute = false }).StandardOutput.ReadToEnd().Trim());

            gravada = Banco.ConexaoGravada(Banco.Instalar("DbHost=h", "DbPort=5432", "DbName=x", "DbUser=avamobile", "DbPassword=segredo"));
            Assert.Contains("User Id=avamobile;Password=segredo;", new Util.Krypto().ConnectionStringDecrypt(gravada.ConnectionString));

            AvaConnection conexao = Banco.Conexao;
            Assert.Equal("Devart.Data.PostgreSql", conexao.ProviderName);
            // The opened connection reports UTF8 as its client encoding.
            Assert.Equal("UTF8", BLL.Generico.GetDBClientEncoding(conexao));
        }

        [Theory]
        [InlineData("Servidor de banco de dados não informado.", "DbPort=5432", "DbName=x")]
        [InlineData("Porta para conexão com o banco de dados não informada.", "DbHost=h", "DbPort=porta", "DbName=x")]
        [InlineData("Nome do banco do dados não informado.", "DbHost=h", "DbPort=5432")]
        public void Install_RefusesMissingParameters(string mensagem, params string[] parametros)
        {
            Assert.Equal(mensagem, Assert.Throws<InstallException>(() => Banco.Instalar(parametros)).Message);
        }
    }
}
