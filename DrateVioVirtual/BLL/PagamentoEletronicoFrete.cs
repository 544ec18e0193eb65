using System;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.PEF.Enums;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Gravação da situação dos pagamentos eletrônicos de frete
    /// </summary>
    public class PagamentoEletronicoFrete : BaseBLL
    {
        public PagamentoEletronicoFrete(AvaConnection pConexao) : base(pConexao) { }

        public void Update(Types.PagamentoEletronicoFrete pPagamento)
        {
            Update(Conexao, pPagamento);
        }

        /// <summary>
        /// Grava situações, CIOT e id da viagem; campos nulos mantêm o gravado e a data de encerramento fica a primeira
        /// </summary>
        public static void Update(AvaConnection pConexao, Types.PagamentoEletronicoFrete pPagamento)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE pagamentoeletronicofrete SET situacaoadministradora = COALESCE(@p3, situacaoadministradora), situacaointerno = @p4, " +
                "numerociot = COALESCE(@p5, numerociot), idviagemadministradora = COALESCE(@p6, idviagemadministradora), " +
                "dtalt = COALESCE(@p7, dtalt), dtencerramento = COALESCE(dtencerramento, @p8) " +
                "WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2",
                pPagamento.Grupo, pPagamento.Empresa, pPagamento.Sequencia, pPagamento.SituacaoAdministradora, pPagamento.SituacaoInterno,
                pPagamento.NumeroCIOT, pPagamento.IDViagemAdministradora, pPagamento.DtAlt, pPagamento.DtEncerramento);
        }
    }

    /// <summary>
    /// XMLs trocados com as administradoras de PEF
    /// </summary>
    public static class PagamentoEletronicoFrete_Arquivo
    {
        /// <summary>
        /// Grava os XMLs de envio e retorno; com pAtivo os arquivos anteriores do mesmo processamento deixam de ser os ativos
        /// </summary>
        public static void Gravar(AvaConnection pConexao, int pGrupo, int pEmpresa, long pSequenciaPEF, Adiministradora pAdministradora,
            TipoProcessamento pTipoProcessamento, string pArquivoEnvio, string pArquivoRetorno, bool pAtivo)
        {
            if (pAtivo)
                DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                    "UPDATE pagamentoeletronicofrete_arquivo SET ativo = false WHERE grupo = @p0 AND empresa = @p1 AND sequenciapef = @p2 AND tipoprocessamento = @p3",
                    pGrupo, pEmpresa, pSequenciaPEF, (int)pTipoProcessamento);
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "INSERT INTO pagamentoeletronicofrete_arquivo (grupo, empresa, sequenciapef, administradora, tipoprocessamento, arquivoenvio, arquivoretorno, ativo) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
                pGrupo, pEmpresa, pSequenciaPEF, (int)pAdministradora, (int)pTipoProcessamento, pArquivoEnvio, pArquivoRetorno, pAtivo);
        }
    }

    /// <summary>
    /// Contas a pagar
    /// </summary>
    public static class ContaAPagar
    {
        /// <summary>
        /// Sequência do pagamento eletrônico de frete a que pertence a parcela
        /// </summary>
        public static long ObterSequenciaPEF(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT sequenciapef FROM contaapagar WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND sequencia = @p4 AND sequenciapef IS NOT NULL",
                pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
            if (!dr.Read())
                throw new Exception("Conta a pagar " + pSequencia + " não pertence a um pagamento eletrônico de frete.");
            return Convert.ToInt64(dr["sequenciapef"]);
        }
    }
}
