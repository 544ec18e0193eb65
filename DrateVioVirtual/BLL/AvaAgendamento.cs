/*
 * Stores driver day-off requests and vehicle workshop appointments made through the mobile app,
 * and reports their status. Every query runs through DAL.Generico.SelectByQueryString on the
 * shared Conexao, with values bound positionally to @p0, @p1 and so on. The insert methods use
 * RETURNING to read back the key columns the insert does not supply, and the status methods look
 * the row up by those keys and pass the reader to LerStatus. The central listings return only rows
 * flagged incluidocentral and format their dates in SQL with to_char.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaMobile;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Solicitações de folga dos motoristas e agendamentos de oficina dos veículos
    /// </summary>
    public class AvaAgendamento : BaseBLL
    {
        public AvaAgendamento(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Data enviada pelo aplicativo; texto que não é data lança FormatException
        /// </summary>
        private static DateTime LerData(string pData)
        {
            // Extensoes.LerDataApp yields null for text it cannot read, and that null is turned
            // into an exception here. Arguments are evaluated before the query call, so a bad date
            // stops insereFolga or insereOficina before any SQL runs.
            return Extensoes.LerDataApp(pData) ?? throw new FormatException("Data inválida: " + pData);
        }

        /// <summary>
        /// Situação do agendamento lido, ou não encontrado (status 5)
        /// </summary>
        private static RetornoSincronizarStatus LerStatus(PgSqlDataReader pDr)
        {
            // Only the first row is read, since the WHERE clauses match a row by its full key.
            // When no row matches, status 5 is returned for both folga and oficina lookups.
            if (!pDr.Read())
                return new RetornoSincronizarStatus { encontrado = false, status = 5 };
            return new RetornoSincronizarStatus { encontrado = true, status = Convert.ToInt32(pDr["status"]) };
        }

        /// <summary>
        /// Grava a solicitação de folga do motorista (pendente) e devolve a sua sequência
        /// </summary>
        public RetornoInserirFolga insereFolga(int pGrupo, int pEmpresa, string pCpf, string pDataInicio, string pDataFim, string pObservacao)
        {
            // .Date drops the time of day from both dates, so a folga is stored as whole days. The
            // sequencia column is not inserted and comes back through RETURNING.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "INSERT INTO avamobile_agendamentofolga (grupo, empresa, motorista, dtinicio, dtfim, observacao) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5) RETURNING sequencia",
                pGrupo, pEmpresa, pCpf, LerData(pDataInicio).Date, LerData(pDataFim).Date, pObservacao);
            // An INSERT with RETURNING that succeeds yields one row, and sequencia is read from
            // it.
            dr.Read();
            return new RetornoInserirFolga { sequencia = Convert.ToInt32(dr["sequencia"]) };
        }

        /// <summary>
        /// Situação atual da solicitação de folga do motorista
        /// </summary>
        public RetornoSincronizarStatus atualizaStatusFolga(int pGrupo, int pEmpresa, string pCpf, int pSequencia)
        {
            return LerStatus(DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT status FROM avamobile_agendamentofolga WHERE grupo = @p0 AND empresa = @p1 AND motorista = @p2 AND sequencia = @p3",
                pGrupo, pEmpresa, pCpf, pSequencia));
        }

        /// <summary>
        /// Grava o agendamento de oficina do veículo (pendente) e devolve as suas chaves
        /// </summary>
        public RetornoInserirOficina insereOficina(Types.AvaMobile.AvaAgendamento.InserirOficina pOficina)
        {
            // An empty or null motorista is stored as SQL NULL, so the two cases look the same in
            // the table. Unlike folga, dtagendamento keeps its time of day.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "INSERT INTO avamobile_agendamentooficina (grupo, empresa, filial, unidade, veiculo, motorista, dtagendamento, observacao) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7) RETURNING filial, unidade, diferenciador, numero",
                pOficina.pGrupo, pOficina.pEmpresa, pOficina.pFilial, pOficina.pUnidade, pOficina.pVeiculo,
                string.IsNullOrEmpty(pOficina.pMotorista) ? null : pOficina.pMotorista, LerData(pOficina.pDataAgendamento), pOficina.pObservacao);
            dr.Read();
            // These four values, together with grupo and empresa, are exactly the arguments
            // atualizaStatusOficina needs to find this appointment again.
            return new RetornoInserirOficina
            {
                filial = Convert.ToInt32(dr["filial"]),
                unidade = Convert.ToInt32(dr["unidade"]),
                diferenciador = Convert.ToInt32(dr["diferenciador"]),
                numero = Convert.ToInt32(dr["numero"])
            };
        }

        /// <summary>
        /// Situação atual do agendamento de oficina
        /// </summary>
        public RetornoSincronizarStatus atualizaStatusOficina(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciador, int pNumero)
        {
            return LerStatus(DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT status FROM avamobile_agendamentooficina WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 " +
                "AND unidade = @p3 AND diferenciador = @p4 AND numero = @p5",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciador, pNumero));
        }

        /// <summary>
        /// Agendamentos de oficina que a central incluiu para o veículo
        /// </summary>
        public Types.AvaMobile.AvaAgendamento.RetornoOficinaCentral agendamentoOficinaCentral(int pGrupo, int pEmpresa, string pVeiculo)
        {
            // The list is created before the query, so a vehicle with no central appointments gets
            // an empty list, never null.
            var ret = new Types.AvaMobile.AvaAgendamento.RetornoOficinaCentral { agendamentos = new List<Types.AvaMobile.AvaAgendamento.OficinaCentral>() };
            // to_char formats dtagendamento as day/month/year followed by a 24-hour hour:minute
            // time. Rows are ordered by date, with numero breaking ties.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT filial, unidade, diferenciador, numero, to_char(dtagendamento, 'DD/MM/YYYY HH24:MI') AS data, observacao, status " +
                "FROM avamobile_agendamentooficina WHERE grupo = @p0 AND empresa = @p1 AND veiculo = @p2 AND incluidocentral " +
                "ORDER BY dtagendamento, numero", pGrupo, pEmpresa, pVeiculo);
            while (dr.Read())
                ret.agendamentos.Add(new Types.AvaMobile.AvaAgendamento.OficinaCentral
                {
                    filial = Convert.ToInt32(dr["filial"]),
                    unidade = Convert.ToInt32(dr["unidade"]),
                    diferenciador = Convert.ToInt32(dr["diferenciador"]),
                    numero = Convert.ToInt32(dr["numero"]),
                    dataAgendamento = Convert.ToString(dr["data"]),
                    observacao = dr["observacao"] as string,
                    status = Convert.ToInt32(dr["status"])
                });
            return ret;
        }

        /// <summary>
        /// Folgas que a central incluiu para o motorista
        /// </summary>
        public Types.AvaMobile.AvaAgendamento.RetornoFolgaCentral agendamentoFolgaCentral(int pGrupo, int pEmpresa, string pCpf)
        {
            // As with the workshop listing, no matching rows give an empty folgas list.
            var ret = new Types.AvaMobile.AvaAgendamento.RetornoFolgaCentral { folgas = new List<Types.AvaMobile.AvaAgendamento.FolgaCentral>() };
            // Only the dates are formatted, as day/month/year. Ordering is by start date, with
            // sequencia breaking ties.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT sequencia, to_char(dtinicio, 'DD/MM/YYYY') AS inicio, to_char(dtfim, 'DD/MM/YYYY') AS fim, observacao, status " +
                "FROM avamobile_agendamentofolga WHERE grupo = @p0 AND empresa = @p1 AND motorista = @p2 AND incluidocentral " +
                "ORDER BY dtinicio, sequencia", pGrupo, pEmpresa, pCpf);
            while (dr.Read())
                ret.folgas.Add(new Types.AvaMobile.AvaAgendamento.FolgaCentral
                {
                    sequencia = Convert.ToInt32(dr["sequencia"]),
                    dataInicio = Convert.ToString(dr["inicio"]),
                    dataFim = Convert.ToString(dr["fim"]),
                    observacao = dr["observacao"] as string,
                    status = Convert.ToInt32(dr["status"])
                });
            return ret;
        }
    }
}
