/*
 * Tests the integration data classes Cadastro, Afericao and Checklist against the shared database.
 * Helpers insert vehicle types, vehicles with random plates, tyres and questionnaires. NovoCenario
 * builds a tractor-and-trailer pair driven by one registered person, with a customer's
 * questionnaire linked to the tractor. Checklist tests first create evaluations with
 * adicionarAvaliacaoQuestao, then reuse the returned evaluation code to answer, finish, reassign
 * and list them. Each test checks the returned objects and, where values are stored, reads the
 * rows back.
 */
using System;
using System.Linq;
using DrateVio.Virtual.DAL.IntegracaoProlog;
using DrateVio.Virtual.Types.IntegracaoProlog.Afericao;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// Same shared collection as the other database test classes, so these tests never run in
    /// parallel with them.
    /// </summary>
    [Collection("Banco")]
    public class IntegracaoPrologTests
    {
        private readonly Cadastro cadastro = new Cadastro(Banco.Conexao);
        private readonly Afericao afericao = new Afericao(Banco.Conexao);
        private readonly Checklist checklist = new Checklist(Banco.Conexao);
        /// <summary>
        /// Today in yyyy-MM-dd form, the format the checklist filters receive here.
        /// </summary>
        private static readonly string hoje = DateTime.Today.ToString("yyyy-MM-dd");

        /// <summary>
        /// Clearing the sign bit keeps the value non-negative.
        /// </summary>
        private static int Novo() { return Guid.NewGuid().GetHashCode() & 0x7fffffff; }

        private static int Tipo(string descricao)
        {
            return (int)Banco.Valor("INSERT INTO tipoveiculo (descricao) VALUES (@p0) RETURNING codigo AS valor", descricao);
        }

        private static string Veiculo(int tipo, int filial = 1, string principal = null)
        {
            // "X8" gives eight hex digits, so 255 yields the plate "T000000FF".
            string placa = "T" + Novo().ToString("X8");
            // With principal null the vehicle stands alone; passing a plate links a trailer to
            // that tractor.
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo, modelo, tipoveiculo, filial, veiculoprincipal) VALUES (1, 1, @p0, 'FH 540', @p1, @p2, @p3)", placa, tipo, filial, principal);
            return placa;
        }

        private static void Pneu(string fogo, string veiculo, string posicao, double sulco)
        {
            // The one groove value fills all four groove columns. The 110 is read back later as
            // the recommended pressure.
            Banco.Sql("INSERT INTO pneu VALUES (@p0, @p1, @p2, @p3, @p3, @p3, @p3, 2, 110)", fogo, veiculo, posicao, sulco);
        }

        /// <summary>
        /// Codes and plates of one scenario, shared by the checklist tests.
        /// </summary>
        private class Cenario { public string cpf, cliente, cavalo, carreta; public int usuario, questionario, filial; }

        /// <summary>A driver using a tractor and its trailer, with a questionnaire of a customer: Freios (all, critical) and Lona (trailers only).</summary>
        private static Cenario NovoCenario()
        {
            // A random branch keeps this scenario's vehicles apart from those of other tests in
            // the farol queries.
            var c = new Cenario { cpf = Banco.NovoCadastro(), cliente = Banco.NovoCadastro(), filial = Novo() };
            c.usuario = (int)Banco.Valor("INSERT INTO usuario (cnpjcpfcodigoausuarioexterno) VALUES (@p0) RETURNING codigo AS valor", c.cpf);
            int carreta = Tipo("Carreta");
            c.cavalo = Veiculo(Tipo("Cavalo"), c.filial);
            // The trailer names the tractor as its main vehicle.
            c.carreta = Veiculo(carreta, c.filial, c.cavalo);
            // Makes the scenario's person the tractor's driver and sets its marker to 100.
            Banco.Sql("UPDATE veiculo SET motorista = @p0, marcador = 100 WHERE codigo = @p1", c.cpf, c.cavalo);
            c.questionario = Questionario("Saída", carreta);
            // The last column stays NULL here; Questionarios_OfAVehicleAndAvailableToADriver sets
            // it to 7 for a second link.
            Banco.Sql("INSERT INTO veiculo_questionario VALUES (1, 1, @p0, @p1, @p2, NULL)", c.cavalo, c.questionario, c.cliente);
            return c;
        }

        private static int Questionario(string descricao, int tipoCarreta)
        {
            int q = (int)Banco.Valor("INSERT INTO questionario (descricao) VALUES (@p0) RETURNING codigo AS valor", descricao);
            // Freios has no vehicle type, so every vehicle gets it, and it is critical. Lona
            // applies only to the given trailer type. Each question has answer 1 as its default
            // and a second defect answer.
            Banco.Sql(@"INSERT INTO questionario_questao (questionario, sequencia, agrupamento, descricao, tipoveiculo, respostapadrao, critico)
                VALUES (@p0, 1, 'Cabine', 'Freios', NULL, 1, true), (@p0, 2, 'Carga', 'Lona', @p1, 1, false);
                INSERT INTO questionario_resposta VALUES (@p0, 1, 1, 'OK', 0), (@p0, 1, 2, 'Com defeito', 1), (@p0, 2, 1, 'OK', 0), (@p0, 2, 2, 'Rasgada', 1)", q, tipoCarreta);
            return q;
        }

        [Fact]
        public void Cadastro_TypesVehiclesTyresAndUser()
        {
            int tipo = Tipo("Bitrem");
            string placa = Veiculo(tipo), inativo = Veiculo(tipo);
            Banco.Sql("UPDATE veiculo SET ativo = false WHERE codigo = @p0", inativo);
            Pneu(placa + "A", placa, "1E", 12.5);
            Pneu(placa + "B", placa, "1D", 11);

            Assert.Contains(cadastro.buscarTiposVeiculo().tiposVeiculo, t => t.codigo == tipo.ToString() && t.nome == "Bitrem");
            // Only the active plate comes back for the new type; the inactive one is left out.
            Assert.Equal(new[] { placa }, cadastro.buscarVeiculosTipo(tipo.ToString()).veiculos);
            // "0" matches no type, which is reported as failure.
            Assert.False(cadastro.buscarVeiculosTipo("0").sucesso);

            var v = cadastro.buscarVeiculosAtivo("", placa).ListaVeiculos.Single();
            // Two tyres were inserted, hence quantidadePneu 2.
            Assert.Equal(new object[] { placa, "FH 540", 2, "Bitrem" }, new object[] { v.placa, v.modelo, v.quantidadePneu, v.tipoVeiculo.nome });
            Assert.False(cadastro.buscarVeiculosAtivo(inativo, "").sucesso);

            var pneus = cadastro.buscarPneusVeiculo(placa).Pneus;
            // Tyres come back ordered by position, 1D before 1E, although 1E was inserted first,
            // so pneus[1] is the tyre with the 12.5 groove.
            Assert.Equal(new[] { "1D", "1E" }, pneus.Select(p => p.posicao));
            Assert.Equal(12.5, pneus[1].sulco4);
            Assert.Equal(110, pneus[1].pressaoRecomendada);

            string cpf = Banco.NovoCadastro();
            Banco.Sql("UPDATE cadastro SET dtnascimento = '1990-03-15' WHERE codigo = @p0", cpf);
            int usuario = (int)Banco.Valor("INSERT INTO usuario (cnpjcpfcodigoausuarioexterno) VALUES (@p0) RETURNING codigo AS valor", cpf);
            // The birth date is matched in dd/MM/yyyy form. A date one day off fails and returns
            // code 0.
            Assert.Equal(usuario, cadastro.buscarUsuarioIntegracao(cpf, "15/03/1990").codigo);
            var errado = cadastro.buscarUsuarioIntegracao(cpf, "16/03/1990");
            Assert.False(errado.sucesso);
            Assert.Equal(0, errado.codigo);
        }

        [Fact]
        public void Afericao_RecordsAndListsInspectionsWithTyres()
        {
            string cpf = Banco.NovoCadastro(), placa = Veiculo(Tipo("Truck")), carreta = Veiculo(Tipo("Carreta"));
            // The tyre sits on the trailer, which the record below passes as the truck's trailer.
            Pneu(placa + "A", carreta, "1E", 9);

            var reg = afericao.incluirRegistroVeiculo(placa, 51000, 1, carreta, "", "", "13/01/2026 13:44:00", cpf);
            Assert.True(reg.sucesso);
            // a pressure and grooves with decimals, under the pt-BR culture
            Assert.False(afericao.incluirMedidaVeiculo(new MedidaPneu { numeroFogoPneu = placa + "A", triangulo1PrimeiroSulco = 8.5, triangulo1SegundoSulco = 8.25, triangulo1TerceiroSulco = 8, triangulo1QuartoSulco = 7.75, calibragem = 105 }).sucesso);
            // A second record on the next day, with odometer 0.
            var sem = afericao.incluirRegistroVeiculo(placa, 0, 0, "", "", "", "14/01/2026 08:00:00", cpf);
            Assert.False(afericao.incluirRegistroVeiculo("NAOEXISTE", 1, 1, "", "", "", "14/01/2026 08:00:00", cpf).sucesso);

            // Results come newest first, so the next-day record precedes the first one.
            var lista = afericao.buscarAfericoesFiltro(0, 0, "13/01/2026", "14/01/2026", placa, "", 0, 10);
            Assert.Equal(new[] { sem.sequenciaRegistro, reg.sequenciaRegistro }, lista.afericoes.Select(a => a.codigoAfericao));
            Assert.Equal(new[] { 0, 51000 }, lista.afericoes.Select(a => a.odometro));
            Assert.Equal("Truck", lista.afericoes[1].tipoVeiculo.nome);
            // The last two arguments act as offset and size. Skipping one of the two records
            // leaves reg; skipping two leaves nothing, which fails.
            Assert.Equal(reg.sequenciaRegistro, afericao.buscarAfericoesFiltro(0, 0, "", "", placa, "", 1, 1).afericoes.Single().codigoAfericao);
            Assert.False(afericao.buscarAfericoesFiltro(0, 0, "", "", placa, "", 2, 1).sucesso);

            var uma = afericao.buscarAfericoesFiltroEspecifico(reg.sequenciaRegistro).afericoes.Single();
            // The date comes back in the same dd/MM/yyyy HH:mm:ss form it was sent in.
            Assert.Equal(new object[] { "13/01/2026 13:44:00", 51000, cpf }, new object[] { uma.dataRealizacao, uma.odometro, uma.colaborador.cpf });
            var pneu = uma.pneus.Single();
            // The measurement above was stored with its decimals, and the recommended 110 comes
            // from the tyre row.
            Assert.Equal(new object[] { 105, 110, 8.5, 8.25, 7.75 }, new object[] { pneu.pressao, pneu.pressaoRecomendada, pneu.trianguloPrimeiroSulco, pneu.trianguloSegundoSulco, pneu.trianguloQuartoSulco });
            // The measurement also updated the tyre's own second groove.
            Assert.Equal(8.25, cadastro.buscarPneusVeiculo(carreta).Pneus.Single().sulco2);
            Assert.False(afericao.buscarAfericoesFiltroEspecifico(-1).sucesso);
        }

        [Fact]
        public void AdicionarAvaliacaoQuestao_GivesEachVehicleItsQuestionsOnce()
        {
            Cenario c = NovoCenario();
            // The marker 150 from this table is reported instead of the 100 stored on the vehicle.
            Banco.Sql("INSERT INTO monitoramentomediapneus VALUES (1, 1, @p0, 150, now())", c.cavalo);

            // Passing only the tractor also returns its trailer.
            var ret = checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, c.cliente, null, c.usuario, "Saida");
            Assert.True(ret.sucesso);
            var cavalo = ret.veiculoQuestoes.Single(v => v.veiculo.placa == c.cavalo);
            var carreta = ret.veiculoQuestoes.Single(v => v.veiculo.placa == c.carreta);
            Assert.Equal(150, cavalo.veiculo.marcador);
            // The tractor gets only the typeless Freios, while the trailer also gets Lona.
            Assert.Equal(new[] { "Freios" }, cavalo.questoes.Select(q => q.descricao));
            Assert.Equal(new[] { "Freios", "Lona" }, carreta.questoes.Select(q => q.descricao));
            // Answer 1 is flagged as the default and answer 2 is not.
            Assert.Equal(new[] { true, false }, carreta.questoes[1].respostas.Select(r => r.padrao));

            int codigo = cavalo.questoes[0].codigoAvaliacao;
            var denovo = checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, c.cliente, null, c.usuario, "Saida");
            // A second call with the same type returns the same evaluation code, and index 0 is
            // the tractor.
            Assert.Equal(codigo, denovo.veiculoQuestoes[0].questoes[0].codigoAvaliacao);
            // A different type creates a new evaluation.
            Assert.NotEqual(codigo, checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, c.cliente, null, c.usuario, "Retorno").veiculoQuestoes[0].questoes[0].codigoAvaliacao);

            // A customer not linked to the tractor fails and returns no questions at all.
            var erro = checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, "outro", null, c.usuario, "Saida");
            Assert.False(erro.sucesso);
            Assert.Null(erro.veiculoQuestoes);
        }

        [Fact]
        public void Checklist_AnswerFinishLoadAndList()
        {
            Cenario c = NovoCenario();
            int codigo = checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, c.cliente, null, c.usuario, "Saida").veiculoQuestoes[0].questoes[0].codigoAvaliacao;
            string motorista = Banco.NovoCadastro();
            checklist.atualizaMotoristaAvaliacao(motorista, c.cavalo);
            checklist.atualizaMotoristaAvaliacao(Banco.NovoCadastro(), c.cavalo);
            // Assigning by plate twice keeps the first driver; the second call leaves the
            // evaluation unchanged.
            Assert.Equal(motorista, Banco.Valor("SELECT motorista AS valor FROM avaliacao WHERE codigo = @p0", codigo));

            // Question 1 gets answer 2, the defect answer, with a note.
            Assert.True(checklist.enviaRespostaAvaliacao(codigo, 1, 2, c.usuario, "Pastilha gasta").sucesso);
            // Answer 0 is accepted but counts as neither OK nor not OK below.
            Assert.True(checklist.enviaRespostaAvaliacao(codigo, 2, 0, c.usuario, "").sucesso);
            // Question 9 is not part of the evaluation.
            Assert.False(checklist.enviaRespostaAvaliacao(codigo, 9, 1, c.usuario, "").sucesso);
            checklist.finalizaAvaliacao(1, 1, codigo, c.usuario, "Liberado", 1234);
            // Once the evaluation is finished, further answers are refused.
            Assert.False(checklist.enviaRespostaAvaliacao(codigo, 1, 1, c.usuario, "").sucesso);

            var um = checklist.buscarAvaliacaoFiltro(codigo).checklists.Single();
            // There is one not-OK answer, the defect, and zero OK answers, since answer 0 counts
            // as neither. The odometer is the one passed to finalizaAvaliacao.
            Assert.Equal(new object[] { 1234, 1, 0, "Saida", motorista }, new object[] { um.odometro, um.quantidadeRespostasNaoOk, um.quantidadeRespostasOk, um.tipo, um.colaborador.cpf });
            var freios = um.avaliacao.questoes[0];
            Assert.Equal("Pastilha gasta", freios.resposta.observacao);
            Assert.Equal(new[] { "Com defeito" }, freios.resposta.alternativas.Where(a => a.selecionada).Select(a => a.descricao));
            Assert.False(checklist.buscarAvaliacaoFiltro(-1).sucesso);

            // This overload takes the evaluation code and does replace the driver. After it, the
            // list by c.cpf finds the evaluation and the list by the earlier driver no longer
            // does.
            checklist.atualizaMotoristaAvaliacao(codigo, c.cpf);
            var lista = checklist.buscarChecklistFiltro(0, 0, hoje, hoje, c.cavalo, "", c.cpf);
            Assert.Equal(codigo, lista.checklists.Single().codigoChecklist);
            Assert.False(checklist.buscarChecklistFiltro(0, 0, hoje, hoje, c.cavalo, "", motorista).sucesso);
        }

        [Fact]
        public void FarolChecklist_GroupsVehiclesByDay()
        {
            Cenario c = NovoCenario();
            int codigo = checklist.adicionarAvaliacaoQuestao(1, 1, c.cavalo, c.cliente, null, c.usuario, "Saida").veiculoQuestoes[0].questoes[0].codigoAvaliacao;
            checklist.enviaRespostaAvaliacao(codigo, 1, 2, c.usuario, "");
            checklist.finalizaAvaliacao(1, 1, codigo, c.usuario, "", 200);

            // The range covers yesterday and today.
            var farol = checklist.farolChecklist(c.filial, 0, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), hoje, false);
            Assert.True(farol.sucesso);
            Assert.Equal(new[] { DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), hoje }, farol.farolDia.Select(d => d.data));
            // Every day lists both scenario vehicles in ordinal plate order, even a day with no
            // checklist.
            Assert.All(farol.farolDia, d => Assert.Equal(new[] { c.cavalo, c.carreta }.OrderBy(p => p, StringComparer.Ordinal), d.veiculosChecklist.Select(v => v.placa)));
            var cavalo = farol.farolDia[1].veiculosChecklist.Single(v => v.placa == c.cavalo);
            // Only the critical question, Freios, appears as a critical item.
            Assert.Equal("Freios", cavalo.itensCriticos.Single().descricao);
            Assert.Equal(codigo, cavalo.avaliacoes.Single().codigo);
            // The first vehicle listed for yesterday has no evaluations.
            Assert.Empty(farol.farolDia[0].veiculosChecklist[0].avaliacoes);
            // A start date after the end date fails.
            Assert.False(checklist.farolChecklist(c.filial, 0, hoje, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), false).sucesso);
        }

        [Fact]
        public void Questionarios_OfAVehicleAndAvailableToADriver()
        {
            Cenario c = NovoCenario();
            int outro = Questionario("Retorno", 0);
            // Links the second questionnaire to the tractor, with 7 in the last column.
            Banco.Sql("INSERT INTO veiculo_questionario VALUES (1, 1, @p0, @p1, @p2, 7)", c.cavalo, outro, c.cliente);

            var q = checklist.buscaQuestionario(c.cavalo, outro);
            // The link returns its customer and the 7, while the scenario's own link returns null.
            Assert.Equal(new object[] { c.cliente, 7 }, new object[] { q.cnpjCpfCodigo, q.vinculo });
            Assert.Null(checklist.buscaQuestionario(c.cavalo, c.questionario).vinculo);

            // The tractor's driver sees both questionnaires in insertion order. Each lists the
            // tractor alone, not the trailer.
            var ret = checklist.buscaQuestionarioVeiculo(c.cpf);
            Assert.True(ret.sucesso);
            Assert.Equal(new[] { "Saída", "Retorno" }, ret.questionarioVeiculos.Select(x => x.questionario.descricao));
            Assert.Equal(7, ret.questionarioVeiculos[1].questionario.vinculoCliente);
            Assert.All(ret.questionarioVeiculos, x => Assert.Equal(c.cavalo, x.veiculos.Single().placa));
            // A person with no vehicle fails.
            Assert.False(checklist.buscaQuestionarioVeiculo(Banco.NovoCadastro()).sucesso);
        }

        [Fact]
        public void AdicionarQuestionarioResposta_CreatesEvaluationWithPosition()
        {
            Cenario c = NovoCenario();
            var ret = checklist.adicionarQuestionarioResposta(1, 1, c.cavalo, c.cliente, 0, c.usuario, -23.5505, -46.6333);
            Assert.True(ret.sucesso);
            // Freios's two answers appear twice each, once per vehicle, then Lona's two appear
            // once, since only the trailer has Lona. The list is ordered by question, then by
            // answer.
            Assert.Equal(new[] { "OK", "OK", "Com defeito", "Com defeito", "OK", "Rasgada" }, ret.listaRespostas.Select(r => r.descricao));
            Assert.Equal(new int?[] { 1, 1, 2, 2, 1, 2 }, ret.listaRespostas.Select(r => r.codigoResposta));
            Assert.True(ret.listaRespostas[0].padrao);
            // The coordinates are stored as given and read back as text.
            Assert.Equal("-23.5505 -46.6333", Banco.Valor("SELECT latitude || ' ' || longitude AS valor FROM avaliacao WHERE codigo = @p0", ret.listaRespostas[0].codigoAvaliacao));

            // Passing 5 where 0 was passed fails, returning one entry with no description.
            var erro = checklist.adicionarQuestionarioResposta(1, 1, c.cavalo, c.cliente, 5, c.usuario, 0, 0);
            Assert.False(erro.sucesso);
            Assert.Null(erro.listaRespostas.Single().descricao);
        }
    }
}
