/*
 * Tests the checklist service, whose calls answer JSON text that is read back here with
 * JavaScriptSerializer. The constructor builds a fresh fixture for each test: a user for a new
 * customer, a vehicle with a random plate, and a two-question questionnaire linked to both. Abrir
 * opens an evaluation on that fixture. The later tests send answers, images and the odometer
 * against it and check the evaluation tables. A batch of answers is stored whole or not at all,
 * and an evaluation can be finished only once.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using DrateVio.Virtual.Types.AvaMobile.AvaCheckList;
using DrateVio.Virtual.Types.IntegracaoProlog.Checklist;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class AvaCheckListTests
    {
        private readonly global::AvaMobile.AvaCheckList servico = new global::AvaMobile.AvaCheckList();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        /// <summary>
        /// The plate is K plus seven hex digits of a new Guid, eight characters in all, so each
        /// test has its own vehicle.
        /// </summary>
        private readonly string cliente = Banco.NovoCadastro(), placa = "K" + Guid.NewGuid().ToString("N").Substring(0, 7);
        private readonly int questionario, u;

        /// <summary>A vehicle with a customer's questionnaire: 1 Freios (1 OK, 2 Com defeito), 2 Pneus (1 OK, 2 Careca).</summary>
        public AvaCheckListTests()
        {
            // The user code u is passed to the service whenever an evaluation is opened.
            u = (int)Banco.Valor("INSERT INTO usuario (cnpjcpfcodigoausuarioexterno) VALUES (@p0) RETURNING codigo AS valor", cliente);
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo, marcador) VALUES (1, 1, @p0, 100)", placa);
            questionario = (int)Banco.Valor("INSERT INTO questionario (descricao) VALUES ('Saída') RETURNING codigo AS valor");
            // respostapadrao 1 makes answer 1, OK, the default for both questions, which is why
            // the answer listing expects two defaults among its four answers. The other two
            // inserts give their values by column position, so they depend on the tables' column
            // order.
            Banco.Sql(@"INSERT INTO questionario_questao (questionario, sequencia, descricao, respostapadrao) VALUES (@p0, 1, 'Freios', 1), (@p0, 2, 'Pneus', 1);
                INSERT INTO questionario_resposta VALUES (@p0, 1, 1, 'OK', 0), (@p0, 1, 2, 'Com defeito', 1), (@p0, 2, 1, 'OK', 0), (@p0, 2, 2, 'Careca', 1);
                INSERT INTO veiculo_questionario VALUES (1, 1, @p1, @p0, @p2, NULL)", questionario, placa, cliente);
        }

        private int Abrir()
        {
            var ret = json.Deserialize<PerguntasAlternativasQuestionario>(servico.adicionarAvaliacaoQuestao(1, 1, placa, cliente, 0, u, -23.5, -46.6));
            Assert.True(ret.sucesso);
            return ret.veiculoQuestoes.Single().questoes[0].codigoAvaliacao;
        }

        private object Resposta(int avaliacao, int sequencia)
        {
            // Wrapping the lookup in a scalar subquery always yields one row, so an unanswered
            // question reads as DBNull instead of returning no row.
            return Banco.Valor("SELECT (SELECT sequenciaresposta FROM avaliacao_resposta WHERE codigo = @p0 AND sequencia = @p1) AS valor", avaliacao, sequencia);
        }

        [Fact]
        public void BuscaQuestionarioVeiculo_FindsTheVehiclesQuestionnaire()
        {
            var ret = json.Deserialize<RetornoBuscaQuestionarioVeiculo>(servico.buscaQuestionarioVeiculo(1, 1, placa));
            Assert.True(ret.sucesso);
            Questionario q = Assert.Single(ret.questionarios);
            Assert.Equal(questionario, q.codigoQuestionario);
            Assert.Equal(cliente, q.cliente);
            Assert.Null(q.vinculoCliente);
            Assert.False(json.Deserialize<RetornoBuscaQuestionarioVeiculo>(servico.buscaQuestionarioVeiculo(1, 1, "NAOEXISTE")).sucesso);
        }

        [Fact]
        public void AdicionarAvaliacaoQuestao_OpensOneEvaluationWithQuestionsAndPosition()
        {
            var ret = json.Deserialize<PerguntasAlternativasQuestionario>(servico.adicionarAvaliacaoQuestao(1, 1, placa, cliente, 0, u, -23.5, -46.6));
            Questao freios = ret.veiculoQuestoes.Single().questoes[0];
            Assert.Equal(new[] { "OK", "Com defeito" }, freios.respostas.Select(r => r.descricao));
            Assert.Equal(2, ret.veiculoQuestoes[0].questoes.Count);
            // A second opening for the same vehicle and customer gives the same code, so an
            // evaluation that is already open is reused.
            Assert.Equal(freios.codigoAvaliacao, Abrir());
            // The last argument of the opening call is what is stored as the longitude.
            Assert.Equal(-46.6, Banco.Valor("SELECT longitude AS valor FROM avaliacao WHERE codigo = @p0", freios.codigoAvaliacao));
        }

        [Fact]
        public void AdicionarAvaliacaoResposta_OpensEvaluationWithAnswers()
        {
            var ret = json.Deserialize<AdicionarAvaliacaoResposta>(servico.adicionarAvaliacaoResposta(1, 1, placa, cliente, 0, u, -23.5, -46.6));
            Assert.True(ret.sucesso);
            Assert.Equal(4, ret.listaRespostas.Count);
            Assert.Equal(2, ret.listaRespostas.Count(r => r.padrao));
            // A customer with no questionnaire link for the vehicle makes the call fail.
            Assert.False(json.Deserialize<AdicionarAvaliacaoResposta>(servico.adicionarAvaliacaoResposta(1, 1, placa, Banco.NovoCadastro(), 0, 0, 0, 0)).sucesso);
        }

        [Fact]
        public void EnviaRespostaAvaliacao_RecordsAllOrNone()
        {
            int a = Abrir();
            Func<string, bool> enviar = s => json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacao(s)).sucesso;
            // Question 9 does not exist, so the batch fails. The first item, valid on its own, is
            // not stored either, as the next line checks.
            Assert.False(enviar("[{codigoAvaliacao:" + a + ",sequenciaQuestao:1,codigoResposta:2},{codigoAvaliacao:" + a + ",sequenciaQuestao:9,codigoResposta:1}]"));
            Assert.Equal(DBNull.Value, Resposta(a, 1));
            Assert.True(enviar("[{codigoAvaliacao:" + a + ",sequenciaQuestao:1,codigoResposta:2,observacao:'Pastilha'},{codigoAvaliacao:" + a + ",sequenciaQuestao:2,codigoResposta:1}]"));
            Assert.Equal(2, Resposta(a, 1));
            Assert.Equal(1, Resposta(a, 2));
        }

        [Fact]
        public void EnviaRespostaAvaliacao_MalformedJsonFails()
        {
            Assert.False(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacao("[{codigoAvaliacao:")).sucesso);
            // An empty list is refused, as cut-off JSON is.
            Assert.False(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacao("[]")).sucesso);
        }

        [Fact]
        public void EnviaRespostaAvaliacaoItem_RecordsAnswerAndImages()
        {
            int a = Abrir();
            // The bytes 7, 8, 9 encode as BwgJ in Base64.
            string imagens = "[{nomearquivo:'freio',extensao:'jpg',conteudo:'" + Convert.ToBase64String(new byte[] { 7, 8, 9 }) + "'}]";
            Assert.True(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacaoItem(1, 1, a, 1, 0, 2, "Gasto", imagens)).sucesso);
            Assert.Equal(2, Resposta(a, 1));
            // The image is filed under the evaluation code as numerosequencia and question 1 as
            // numerosequenciaitem.
            Assert.Equal(new byte[] { 7, 8, 9 }, (byte[])Banco.Valor("SELECT conteudo AS valor FROM arquivobinario WHERE numerosequencia = @p0 AND numerosequenciaitem = 1 AND nomearquivo = 'freio'", a));
            // %% is not Base64, so the call fails.
            Assert.False(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacaoItem(1, 1, a, 2, 0, 2, "", "[{conteudo:'%%'}]")).sucesso);
            // Question 2 has only answers 1 and 2, so answer 5 fails.
            Assert.False(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.enviaRespostaAvaliacaoItem(1, 1, a, 2, 0, 5, "", "[]")).sucesso);
        }

        [Fact]
        public void FinalizaAvaliacao_RecordsOdometerOnce()
        {
            int a = Abrir();
            Assert.True(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.finalizaAvaliacao(1, 1, a, 0, 12345)).sucesso);
            Assert.Equal(12345, Banco.Valor("SELECT marcadorveiculo AS valor FROM avaliacao_veiculo WHERE codigo = @p0", a));
            Assert.NotEqual(DBNull.Value, Banco.Valor("SELECT dtfinalizacao AS valor FROM avaliacao WHERE codigo = @p0", a));
            // A second finish of the same evaluation fails.
            Assert.False(json.Deserialize<RetornoEnviaRespostaAvaliacao>(servico.finalizaAvaliacao(1, 1, a, 0, 1)).sucesso);
        }
    }
}
