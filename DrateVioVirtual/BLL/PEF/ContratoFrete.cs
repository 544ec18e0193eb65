/*
 * Loads a freight payment contract with its documents and installments, records in the database
 * what the administrator's responses changed, and maps administrator statuses to internal ones.
 * CarregarDadosGenericos is the read side that the Pamcard request generators build on.
 * ProcessarRetornoAdministradora first archives the exchanged files, then optionally validates the
 * messages, and only then updates the contract row according to the operation type. The contract
 * and installment lookups share ObterSituacao, which reads pef_situacao with tipo "V" for
 * contracts and "P" for installments. Every method runs its statements on the AvaConnection it is
 * given or that the base class holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.PEF;
using DrateVio.Virtual.Types.PEF.Enums;
using DrateVio.Virtual.Types.PEF.Exceptions;
using DrateVio.Virtual.Types.PEF.GPSPamcary;
using TiposPEF = DrateVio.Virtual.Types.PEF;

namespace DrateVio.Virtual.BLL.PEF
{
    /// <summary>
    /// Contratos de frete (PEF): dados para as administradoras e processamento das respostas
    /// </summary>
    public class ContratoFrete : BaseBLL
    {
        /// <summary>
        /// The connection goes to BaseBLL and is what the instance overload of
        /// CarregarDadosGenericos passes on as Conexao.
        /// </summary>
        public ContratoFrete(AvaConnection pConexao) : base(pConexao) { }

        public TiposPEF.PEF CarregarDadosGenericos(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            // Instance shortcut: it forwards to the static overload with the held connection.
            return CarregarDadosGenericos(Conexao, pGrupo, pEmpresa, pSequenciaPEF);
        }

        /// <summary>
        /// Contrato com contratado, motorista, veículo, documentos e parcelas
        /// </summary>
        public static TiposPEF.PEF CarregarDadosGenericos(AvaConnection pConexao, int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            // The contratado is joined with an inner JOIN, so a contract whose contratado has no
            // cadastro row returns no row and hits the exception below. The motorista uses a LEFT
            // JOIN, so nomemotorista can be NULL, which Convert.ToString turns into an empty
            // string.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT p.*, c.razaosocial AS nomecontratado, m.razaosocial AS nomemotorista FROM pagamentoeletronicofrete p " +
                "JOIN cadastro c ON c.codigo = p.contratado LEFT JOIN cadastro m ON m.codigo = p.motorista " +
                "WHERE p.grupo = @p0 AND p.empresa = @p1 AND p.sequencia = @p2", pGrupo, pEmpresa, pSequenciaPEF);
            // Only the first row is read. The filter is grupo, empresa and sequencia.
            if (!dr.Read())
                throw new Exception("Pagamento eletrônico de frete " + pSequenciaPEF + " não encontrado.");
            // A NULL trajeto becomes null, so the generators skip the route block. Documentos and
            // Parcelas start empty, so a contract with no rows in the queries below still yields
            // usable lists with Count 0.
            TiposPEF.PEF pef = new TiposPEF.PEF
            {
                Grupo = pGrupo,
                Empresa = pEmpresa,
                SequenciaPEF = pSequenciaPEF,
                Filial = Convert.ToInt32(dr["filial"]),
                Unidade = Convert.ToInt32(dr["unidade"]),
                Contratado = Convert.ToString(dr["contratado"]),
                NomeContratado = Convert.ToString(dr["nomecontratado"]),
                RNTRC = Convert.ToString(dr["rntrc"]),
                Motorista = Convert.ToString(dr["motorista"]),
                NomeMotorista = Convert.ToString(dr["nomemotorista"]),
                Placa = Convert.ToString(dr["placa"]),
                CategoriaVeiculo = Convert.ToString(dr["categoriaveiculo"]),
                Trajeto = dr["trajeto"] == DBNull.Value ? (int?)null : Convert.ToInt32(dr["trajeto"]),
                ValorFrete = Convert.ToDecimal(dr["valorfrete"]),
                formapagamentovalepedagio = Convert.ToInt32(dr["formapagamentovalepedagio"]),
                Agregado = Convert.ToBoolean(dr["agregado"]),
                Documentos = new List<string>(),
                Parcelas = new List<ParcelaPEF>()
            };
            // The reader is reused for the documents. Ordering by numero fixes the index each one
            // gets in the viagem.documentoN.numero tags.
            dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT numero FROM pagamentoeletronicofrete_documento WHERE grupo = @p0 AND empresa = @p1 AND sequenciapef = @p2 ORDER BY numero",
                pGrupo, pEmpresa, pSequenciaPEF);
            while (dr.Read())
                pef.Documentos.Add(Convert.ToString(dr["numero"]));
            // Installments are the contaapagar rows linked by sequenciapef. Ordering by sequencia
            // fixes which one becomes parcela1, parcela2 and so on in the request.
            dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT filial, unidade, sequencia, valor, dtvencimento FROM contaapagar WHERE grupo = @p0 AND empresa = @p1 AND sequenciapef = @p2 ORDER BY sequencia",
                pGrupo, pEmpresa, pSequenciaPEF);
            // A NULL dtvencimento stays null, and the generator then sends a null date for that
            // installment.
            while (dr.Read())
                pef.Parcelas.Add(new ParcelaPEF
                {
                    Filial = Convert.ToInt32(dr["filial"]),
                    Unidade = Convert.ToInt32(dr["unidade"]),
                    SequenciaContaAPagar = Convert.ToInt32(dr["sequencia"]),
                    Valor = Convert.ToDecimal(dr["valor"]),
                    Vencimento = dr["dtvencimento"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(dr["dtvencimento"])
                });
            return pef;
        }

        /// <summary>
        /// Arquiva os XMLs, valida a resposta (com pValidar) e grava no contrato o que a operação mudou
        /// </summary>
        public static void ProcessarRetornoAdministradora(AvaConnection pConexao, ArgumentContainter pParametros, TipoProcessamento pTipo, RetornoPamcard pRetorno, bool pValidar)
        {
            // Archiving comes before validation, so the request and response files are stored even
            // when validation throws below. The administrator is always recorded as GPSPamcary.
            PagamentoEletronicoFrete_Arquivo.Gravar(pConexao, pParametros.Grupo, pParametros.Empresa, pParametros.SequenciaPEF, Adiministradora.GPSPamcary,
                pTipo, pRetorno.ArquivoEnvio, pRetorno.ArquivoRetorno, true);
            // If validation throws, none of the updates below run, and the contract keeps its
            // previous situacaointerno.
            if (pValidar)
                ValidarRetornoAdministradora(pRetorno);
            // Only Inclusao and Cancelamento change the contract row. Inclusao stores
            // situacaointerno 2 with the CIOT and the trip id from the response. Cancelamento
            // stores 4 with the reason from the parameters, not from the response. Any other type
            // is only archived and, when asked, validated.
            if (pTipo == TipoProcessamento.Inclusao)
                DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                    "UPDATE pagamentoeletronicofrete SET situacaointerno = 2, numerociot = @p3, idviagemadministradora = @p4, dtalt = localtimestamp " +
                    "WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2",
                    pParametros.Grupo, pParametros.Empresa, pParametros.SequenciaPEF, pRetorno.NumeroCIOT, pRetorno.IdViagemAdministradora);
            else if (pTipo == TipoProcessamento.Cancelamento)
                DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                    "UPDATE pagamentoeletronicofrete SET situacaointerno = 4, motivocancelamento = @p3, dtalt = localtimestamp " +
                    "WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2",
                    pParametros.Grupo, pParametros.Empresa, pParametros.SequenciaPEF, pParametros.MotivoCancelamento);
        }

        /// <summary>
        /// Lança RetornoAdmistradoraException quando alguma mensagem da administradora não é de sucesso (código 0)
        /// </summary>
        public static void ValidarRetornoAdministradora(RetornoPamcard pRetorno)
        {
            // The codes are compared as strings, so only exactly "0" passes. An empty message list
            // passes, because Any is false. The exception carries the trimmed full text and the
            // message list.
            if (pRetorno.Mensagens.Any(x => x.CodigoErroAdministradora != "0"))
                throw new RetornoAdmistradoraException(pRetorno.MensagemCompleta.Trim(), pRetorno.Mensagens);
        }

        /// <summary>
        /// Situação interna do contrato para a situação da administradora na versão configurada (-1 sem mapeamento)
        /// </summary>
        public static int ObterSituacaoInterna(AvaConnection pConexao, string pSituacaoAdministradora, Adiministradora pAdministradora, int pVersao)
        {
            // Tipo "V" selects the contract mapping rows of pef_situacao.
            return ObterSituacao(pConexao, "V", pSituacaoAdministradora, pAdministradora, pVersao);
        }

        /// <summary>
        /// Shared lookup keyed by the administrator enum as int, the version, the tipo and the
        /// administrator's status text. With no matching row the result is -1, so callers must
        /// check for it before storing the value.
        /// </summary>
        internal static int ObterSituacao(AvaConnection pConexao, string pTipo, string pSituacaoAdministradora, Adiministradora pAdministradora, int pVersao)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT situacaointerna FROM pef_situacao WHERE administradora = @p0 AND versao = @p1 AND tipo = @p2 AND situacaoadministradora = @p3",
                (int)pAdministradora, pVersao, pTipo, pSituacaoAdministradora);
            // Only the first matching row is used.
            return dr.Read() ? Convert.ToInt32(dr["situacaointerna"]) : -1;
        }

        /// <summary>
        /// Grava o valor do vale-pedágio calculado pela administradora
        /// </summary>
        public static void AtualizarValorPedagio(AvaConnection pConexao, int pGrupo, int pEmpresa, long pSequenciaPEF, decimal pValor)
        {
            // Only valorpedagio changes. Unlike ProcessarRetornoAdministradora, dtalt is left as
            // it was.
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE pagamentoeletronicofrete SET valorpedagio = @p3 WHERE grupo = @p0 AND empresa = @p1 AND sequencia = @p2",
                pGrupo, pEmpresa, pSequenciaPEF, pValor);
        }
    }

    /// <summary>
    /// Parcelas (contas a pagar) dos contratos de frete
    /// </summary>
    public static class Parcela
    {
        /// <summary>
        /// Grava a situação interna e, quando informadas, a situação da administradora e a data de pagamento
        /// </summary>
        public static void AtualizaSituacao(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia,
            Adiministradora pAdministradora, int pSituacao, string pSituacaoAdministradora, DateTime? pDataPagamento)
        {
            // situacaopef is always overwritten, while COALESCE keeps the stored administrator
            // status and payment date when the argument is null. For example, passing
            // pDataPagamento null leaves dtpagamentopef as it was.
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE contaapagar SET situacaopef = @p5, situacaoadministradora = COALESCE(@p6, situacaoadministradora), dtpagamentopef = COALESCE(@p7, dtpagamentopef) " +
                "WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND sequencia = @p4",
                pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pSituacao, pSituacaoAdministradora, pDataPagamento);
        }

        /// <summary>
        /// Same operation with the last two arguments in the other order. It forwards to the
        /// overload above.
        /// </summary>
        public static void AtualizaSituacao(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia,
            Adiministradora pAdministradora, int pSituacao, DateTime? pDataPagamento, string pSituacaoAdministradora)
        {
            AtualizaSituacao(pConexao, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pAdministradora, pSituacao, pSituacaoAdministradora, pDataPagamento);
        }

        /// <summary>
        /// Situação interna da parcela para a situação da administradora na versão configurada (-1 sem mapeamento)
        /// </summary>
        public static int ObterSituacaoInterna(AvaConnection pConexao, string pSituacaoAdministradora, Adiministradora pAdministradora, int pVersao)
        {
            // Tipo "P" selects the installment mapping rows of the same table.
            return ContratoFrete.ObterSituacao(pConexao, "P", pSituacaoAdministradora, pAdministradora, pVersao);
        }

        /// <summary>
        /// Desmarca a parcela do pagamento pela administradora, para que possa ser paga de novo
        /// </summary>
        public static void Desmarcar(AvaConnection pConexao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia)
        {
            // Only marcadopef is cleared, by the five-part installment key. situacaopef and the
            // administrator status are left as they are.
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE contaapagar SET marcadopef = false WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND sequencia = @p4",
                pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
        }
    }
}
