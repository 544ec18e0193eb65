/*
 * Tests journey features, partly through BLL.Jornada directly and partly through the AvaJornada
 * service methods. Those methods return JSON strings, which Json deserializes into the return
 * types. Each test seeds its own driver, vehicle, occurrences or button captions under a random
 * group or code. It then checks the reply and, for synchronizations, the stored rows.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using DrateVio.Virtual.Types.AvaColetaEntrega;
using DrateVio.Virtual.Types.AvaJornada;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// Same shared collection as the other database test classes, so these tests never run in
    /// parallel with them.
    /// </summary>
    [Collection("Banco")]
    public class JornadaTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own service
        /// object.
        /// </summary>
        private readonly global::AvaMobile.AvaJornada servico = new global::AvaMobile.AvaJornada();

        private static T Json<T>(string pJson) { return new JavaScriptSerializer().Deserialize<T>(pJson); }

        private static int Novo() { return Guid.NewGuid().GetHashCode() & 0x7fffffff; }

        private static string NovoMotorista(int pGrupo)
        {
            string cpf = Banco.NovoCadastro();
            // Registers a driver for the given group, with the password 'segredo'.
            Banco.Sql("INSERT INTO motorista VALUES (@p0, @p1, 1, 'segredo')", cpf, pGrupo);
            return cpf;
        }

        [Fact]
        public void VerificarLogin_ChecksDriverAndPassword()
        {
            string cpf = NovoMotorista(7);
            using (BLL.Jornada bll = new BLL.Jornada(Banco.Conexao))
            {
                RetornoVerificarLogin ok = bll.VerificarLogin(cpf, "segredo");
                // A match fills in the group and the name.
                Assert.True(ok.sucesso && ok.encontrado && ok.grupo == 7 && ok.nome == "Motorista " + cpf);
                RetornoVerificarLogin senha = bll.VerificarLogin(cpf, "errada");
                // With a wrong password the driver is found but the login does not succeed.
                Assert.True(senha.encontrado && !senha.sucesso && senha.mensagem == "Senha inválida.");
                RetornoVerificarLogin nenhum = bll.VerificarLogin(Banco.NovoCadastro(), "segredo");
                Assert.True(!nenhum.encontrado && !nenhum.sucesso && nenhum.mensagem == "Motorista não encontrado.");
            }
        }

        [Fact]
        public void BuscarVeiculo_FindsActivePlate()
        {
            string placa = "T" + Novo();
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo, modelo) VALUES (1, 2, @p0, 'Atego')", placa);
            using (BLL.Jornada bll = new BLL.Jornada(Banco.Conexao))
            {
                // A leading space and lower case still find the plate, so the lookup trims the
                // input and ignores case.
                RetornoRetornarVeiculo ret = bll.BuscarVeiculo(" " + placa.ToLower());
                Assert.True(ret.encontrado && ret.veiculo.placa == placa && ret.veiculo.empresa == 2 && ret.veiculo.modelo == "Atego");
                Assert.False(bll.BuscarVeiculo("X" + placa).encontrado);
            }
        }

        [Fact]
        public void buscaOcorrenciaJornada_ListsJourneyOccurrencesOnly()
        {
            int grupo = Novo();
            // Only the row whose last two flags are false and true counts as a journey occurrence.
            Banco.Sql("INSERT INTO ocorrencia VALUES (@p0, 1, 1, 'Pneu furado', false, true), (@p0, 1, 2, 'Entrega', true, false)", grupo);
            RetornoRetornarCadastroOcorrencia ret = Json<RetornoRetornarCadastroOcorrencia>(servico.buscaOcorrenciaJornada(grupo, 1));
            Assert.True(ret.sucesso);
            Assert.Equal(new[] { "Pneu furado" }, ret.ocorrencias.Select(o => o.descricao));
        }

        [Fact]
        public void sincronizaOcorrencia_RecordsJourneyOccurrenceOnce()
        {
            int grupo = Novo();
            string cpf = NovoMotorista(grupo);
            Banco.Sql("INSERT INTO ocorrencia VALUES (@p0, 1, 5, 'Pneu furado', false, true), (@p0, 1, 6, 'Entrega', true, false)", grupo);
            // The same data is sent twice, yet only one row is stored.
            for (int i = 0; i < 2; i++)
                Assert.True(Json<RetornoSincronizar>(servico.sincronizaOcorrencia(grupo, 1, 2, 3, "ABC1D23", cpf, "01/02/2026 10:30:00", 5, -23.5m, -46.6m)).sucesso);
            // The dd/MM/yyyy HH:mm:ss text is stored as 2026-02-01 10:30.
            Assert.Equal("1 2026-02-01 10:30 -23.5", Banco.Valor("SELECT count(*) || ' ' || to_char(max(dtocorrencia), 'YYYY-MM-DD HH24:MI') || ' ' || max(latitude) AS valor " +
                "FROM jornada_ocorrencia WHERE motorista = @p0 AND ocorrencia = 5 AND veiculo = 'ABC1D23' AND filial = 2", cpf));
            // Occurrence 6 is not a journey occurrence and is refused.
            Assert.False(Json<RetornoSincronizar>(servico.sincronizaOcorrencia(grupo, 1, 2, 3, "ABC1D23", cpf, "01/02/2026 10:30:00", 6, 0, 0)).sucesso);
            // 31 February is rejected with a date message.
            Assert.StartsWith("Data da ocorrência inválida", Json<RetornoSincronizar>(servico.sincronizaOcorrencia(grupo, 1, 2, 3, "ABC1D23", cpf, "31/02/2026 10:30", 5, 0, 0)).mensagem);
            string mensagem = null;
            // With the table unavailable, the reply carries an error naming the table but no stack
            // trace.
            Banco.SemTabela("jornada_ocorrencia", () => mensagem = Json<RetornoSincronizar>(servico.sincronizaOcorrencia(grupo, 1, 2, 3, "ABC1D23", cpf, "02/02/2026 10:30:00", 5, 0, 0)).mensagem);
            Assert.True(mensagem.Contains("jornada_ocorrencia") && !mensagem.Contains("StackTrace"), mensagem);
        }

        [Fact]
        public void Sincronizar_RecordsEventAsInstantOfTheDevicesTimeZone()
        {
            string cpf = NovoMotorista(1);
            for (int i = 0; i < 2; i++)
                Assert.True(Json<RetornoSincronizar>(servico.Sincronizar(cpf, "01/02/2026 08:00:00", 1, -3, "ABC1D23", -23.5m, -46.6m)).sucesso);
            // Stored once, as 11:00 UTC, with -3 kept as the zone.
            Assert.Equal("1 2026-02-01 11:00 -3", Banco.Valor("SELECT count(*) || ' ' || to_char(max(dtinicio) AT TIME ZONE 'UTC', 'YYYY-MM-DD HH24:MI') || ' ' || max(fusohorario) AS valor " +
                "FROM jornada WHERE motorista = @p0 AND tipojornada = 1 AND veiculo = 'ABC1D23'", cpf));
            // Month 13 is rejected as an invalid start date.
            RetornoSincronizar ruim = Json<RetornoSincronizar>(servico.Sincronizar(cpf, "2026-13-01 08:00:00", 2, -3, "ABC1D23", 0, 0));
            Assert.True(!ruim.sucesso && ruim.mensagem.StartsWith("Data de início inválida"));
            // An unregistered driver fails.
            Assert.False(Json<RetornoSincronizar>(servico.Sincronizar(Banco.NovoCadastro(), "01/02/2026 08:00", 1, -3, "", 0, 0)).sucesso);
        }

        [Fact]
        public void VerificarNomenclaturaBotoes_ReturnsTheCompanysCaptions()
        {
            int grupo = Novo();
            // The caption of company 2 must not appear in company 1's list.
            Banco.Sql("INSERT INTO jornada_botao VALUES (@p0, 1, 2, 'Almoço'), (@p0, 1, 1, 'Iniciar'), (@p0, 2, 1, 'Outra')", grupo);
            RetornoVerificarNomenclaturaBotoes ret = Json<RetornoVerificarNomenclaturaBotoes>(servico.VerificarNomenclaturaBotoes(grupo, 1));
            Assert.True(ret.sucesso);
            // Captions come back ordered by journey type, not by insertion order.
            Assert.Equal(new[] { "1 Iniciar", "2 Almoço" }, ret.botoes.Select(b => b.tipoJornada + " " + b.descricao));
            // Company 3 has no captions, which is reported as failure.
            Assert.False(Json<RetornoVerificarNomenclaturaBotoes>(servico.VerificarNomenclaturaBotoes(grupo, 3)).sucesso);
        }
    }
}
