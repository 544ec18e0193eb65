/*
 * Exercises the scheduling service's day-off and workshop-booking calls against the database. Each
 * test makes its own driver or vehicle, calls the service, and then reads the result back with SQL
 * or through the service's status and central queries. Dates go in as dd/MM/yyyy text, with an
 * optional HH:mm, and an impossible or unparseable date makes the insert calls answer null.
 */
using System;
using System.Linq;
using DrateVio.Virtual.Types.AvaMobile;
using DrateVio.Virtual.Types.AvaMobile.AvaAgendamento;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// xUnit doesn't run classes of one collection in parallel, so this class and the other classes
    /// marked Banco don't interleave their writes to the shared database.
    /// </summary>
    [Collection("Banco")]
    public class AvaAgendamentoTests
    {
        private readonly global::AvaMobile.AvaAgendamento servico = new global::AvaMobile.AvaAgendamento();

        /// <summary>
        /// Makes a vehicle of its own for each test, so tests don't share one: the plate is AGD
        /// plus five upper-case hex digits of a new Guid (for example AGD3F9A1), filed under group
        /// 1 and company 1, the keys the service calls use.
        /// </summary>
        private static string NovoVeiculo()
        {
            string placa = "AGD" + Guid.NewGuid().ToString("N").Substring(0, 5).ToUpper();
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo) VALUES (1, 1, @p0)", placa);
            return placa;
        }

        private InserirOficina Oficina(string placa, string data)
        {
            return new InserirOficina { pGrupo = 1, pEmpresa = 1, pFilial = 2, pUnidade = 3, pVeiculo = placa, pDataAgendamento = data, pObservacao = "Freios" };
        }

        [Fact]
        public void insereFolga_RecordsAPendingRequest()
        {
            string cpf = Banco.NovoCadastro();
            RetornoInserirFolga ret = servico.insereFolga(1, 1, cpf, "10/03/2026", "12/03/2026", "Consulta");
            // One joined text checks every column at once. The two dd/MM/yyyy dates must be stored
            // as 10 and 12 March 2026, the observation must be kept, and the status must be 1 with
            // incluidocentral false.
            Assert.Equal("2026-03-10 2026-03-12 Consulta 1 false", Banco.Valor(
                "SELECT dtinicio || ' ' || dtfim || ' ' || observacao || ' ' || status || ' ' || incluidocentral::text AS valor FROM avamobile_agendamentofolga WHERE sequencia = @p0 AND motorista = @p1",
                ret.sequencia, cpf));
        }

        [Fact]
        public void insereFolga_BadDateAnswersNull()
        {
            // February has no 31st, so the service must answer null rather than store a row.
            Assert.Null(servico.insereFolga(1, 1, Banco.NovoCadastro(), "31/02/2026", "01/03/2026", null));
        }

        [Fact]
        public void atualizaStatusFolga_ReturnsTheCurrentStatusOrNotFound()
        {
            string cpf = Banco.NovoCadastro();
            int seq = servico.insereFolga(1, 1, cpf, "10/03/2026", "10/03/2026", null).sequencia;
            // The status is changed directly in the table, so the next call must read the current
            // value rather than repeat the one first stored.
            Banco.Sql("UPDATE avamobile_agendamentofolga SET status = 2 WHERE sequencia = @p0", seq);

            RetornoSincronizarStatus ret = servico.atualizaStatusFolga(1, 1, cpf, seq);
            Assert.True(ret.encontrado);
            Assert.Equal(2, ret.status);
            // The same sequence under another driver is not found and reports status 5, so the
            // lookup needs driver and sequence together.
            ret = servico.atualizaStatusFolga(1, 1, Banco.NovoCadastro(), seq);
            Assert.False(ret.encontrado);
            Assert.Equal(5, ret.status);
        }

        [Fact]
        public void insereOficina_RecordsTheBookingAndReturnsItsKeys()
        {
            string placa = NovoVeiculo();
            RetornoInserirOficina ret = servico.insereOficina(Oficina(placa, "15/03/2026 08:30"));
            Assert.Equal(new[] { 2, 3, 1 }, new[] { ret.filial, ret.unidade, ret.diferenciador });
            Assert.Equal("15/03/2026 08:30", Banco.Valor(
                "SELECT to_char(dtagendamento, 'DD/MM/YYYY HH24:MI') AS valor FROM avamobile_agendamentooficina WHERE numero = @p0 AND veiculo = @p1", ret.numero, placa));
            Assert.Null(servico.insereOficina(Oficina(placa, "amanhã")));
        }

        [Fact]
        public void atualizaStatusOficina_ReturnsTheCurrentStatusOrNotFound()
        {
            RetornoInserirOficina o = servico.insereOficina(Oficina(NovoVeiculo(), "15/03/2026"));
            RetornoSincronizarStatus ret = servico.atualizaStatusOficina(1, 1, o.filial, o.unidade, o.diferenciador, o.numero);
            Assert.True(ret.encontrado);
            Assert.Equal(1, ret.status);
            // Changing only the diferenciador, to 9, makes the booking unknown.
            Assert.False(servico.atualizaStatusOficina(1, 1, o.filial, o.unidade, 9, o.numero).encontrado);
        }

        [Fact]
        public void agendamentoOficinaCentral_ReturnsOnlyTheCentralsBookings()
        {
            string placa = NovoVeiculo();
            servico.insereOficina(Oficina(placa, "15/03/2026"));
            // This row has other branch keys, status 2 and incluidocentral true, and is the only
            // one the central query may return: Single fails if the booking inserted through the
            // service comes back too.
            Banco.Sql("INSERT INTO avamobile_agendamentooficina (grupo, empresa, filial, unidade, veiculo, dtagendamento, observacao, status, incluidocentral) " +
                "VALUES (1, 1, 4, 5, @p0, '2026-04-01 07:00', 'Revisão', 2, true)", placa);

            OficinaCentral a = servico.agendamentoOficinaCentral(1, 1, placa).agendamentos.Single();
            Assert.Equal("4 5 01/04/2026 07:00 Revisão 2", string.Join(" ", a.filial, a.unidade, a.dataAgendamento, a.observacao, a.status));
        }

        [Fact]
        public void agendamentoFolgaCentral_ReturnsOnlyTheCentralsDayOffs()
        {
            string cpf = Banco.NovoCadastro();
            servico.insereFolga(1, 1, cpf, "10/03/2026", "12/03/2026", null);
            Banco.Sql("INSERT INTO avamobile_agendamentofolga (grupo, empresa, motorista, dtinicio, dtfim, status, incluidocentral) " +
                "VALUES (1, 1, @p0, '2026-05-04', '2026-05-05', 2, true)", cpf);

            FolgaCentral f = servico.agendamentoFolgaCentral(1, 1, cpf).folgas.Single();
            Assert.Equal("04/05/2026 05/05/2026 2", string.Join(" ", f.dataInicio, f.dataFim, f.status));
        }
    }
}
