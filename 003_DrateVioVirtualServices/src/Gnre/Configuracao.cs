using System;
using DrateVio.Virtual.OpenAccess;

// Os testes chamam Gnre.CalculaVencimentoGnre (internal)
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("DrateVio.Virtual.Tests")]

namespace DrateVio.Virtual.Services.Gnre
{
    /// <summary>
    /// Configuração dos serviços de documentos eletrônicos da empresa (tabela configuracao_servico): certificado digital e proxy
    /// </summary>
    public class Configuracao
    {
        private readonly AvaConnection conexao;

        public bool Carregado { get; private set; }
        public string SerialCertificadoDigital { get; private set; }
        public string Proxy { get; private set; }

        public Configuracao(AvaConnection pConexao)
        {
            conexao = pConexao;
        }

        /// <summary>
        /// Carrega a configuração do grupo e empresa; lança exceção quando não existe
        /// </summary>
        public void Carregar(int pGrupo, int pEmpresa)
        {
            var dr = DAL.Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(conexao,
                "SELECT serialcertificadodigital, proxy FROM configuracao_servico WHERE grupo = @p0 AND empresa = @p1", pGrupo, pEmpresa);
            if (!dr.Read())
                throw new Exception(String.Format("Não há configuração de serviços para o Grupo: {0} e Empresa: {1}.", pGrupo, pEmpresa));
            SerialCertificadoDigital = Convert.ToString(dr["serialcertificadodigital"]);
            Proxy = Convert.ToString(dr["proxy"]);
            Carregado = true;
        }
    }
}
