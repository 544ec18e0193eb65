/*
 * Tests the chat service against the database, building groups, group links and messages straight
 * in the tables and taking their keys from RETURNING codigo. A driver gets only their own unsent
 * messages, each only once, and only their own groups. A view is recorded only for the message's
 * own driver and only with a valid day-first date.
 */
using System.Linq;
using DrateVio.Virtual.Types.AvaChat;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class AvaChatTests
    {
        private readonly global::AvaMobile.AvaChat servico = new global::AvaMobile.AvaChat();

        private static int NovoGrupo(string cpf, string descricao)
        {
            int grupo = (int)Banco.Valor("INSERT INTO avamobile_grupomensagem (descricao) VALUES (@p0) RETURNING codigo AS valor", descricao);
            // This insert has no column list, so it relies on the table's columns being in the
            // order group, then driver.
            Banco.Sql("INSERT INTO avamobile_grupomensagem_motorista VALUES (@p0, @p1)", grupo, cpf);
            return grupo;
        }

        private static int NovaMensagem(string cpf, int grupo, string texto)
        {
            // Unboxing with (int) works only if the key comes back as a 32-bit integer; any other
            // numeric type throws InvalidCastException.
            return (int)Banco.Valor("INSERT INTO avamobile_mensagem (grupomensagem, motorista, mensagem) VALUES (@p0, @p1, @p2) RETURNING codigo AS valor", grupo, cpf, texto);
        }

        [Fact]
        public void BuscarMensagem_ReturnsUnsentMessagesOnce()
        {
            string cpf = Banco.NovoCadastro(), outro = Banco.NovoCadastro();
            int grupo = NovoGrupo(cpf, "Operação");
            NovaMensagem(cpf, grupo, "Carregar no CD");
            NovaMensagem(cpf, grupo, "Descarga às 14h");
            NovaMensagem(outro, grupo, "Outro motorista");

            RetornoBuscaMensagem ret = servico.BuscarMensagem(cpf);
            Assert.True(ret.sucesso);
            Assert.Equal(new[] { "Carregar no CD", "Descarga às 14h" }, ret.mensagens.Select(m => m.mensagem));
            // The second call comes back empty, so the first call marks the messages it returns as
            // sent.
            Assert.Empty(servico.BuscarMensagem(cpf).mensagens);
        }

        [Fact]
        public void BuscarGrupo_ReturnsTheDriversGroups()
        {
            string cpf = Banco.NovoCadastro();
            NovoGrupo(cpf, "Operação");
            NovoGrupo(cpf, "Manutenção");
            NovoGrupo(Banco.NovoCadastro(), "Outro");

            RetornoBuscaGrupo ret = servico.BuscarGrupo(cpf);
            Assert.True(ret.sucesso);
            Assert.Equal(new[] { "Operação", "Manutenção" }, ret.grupos.Select(g => g.descricao));
        }

        [Fact]
        public void MarcaVisualizada_RecordsTheViewOfTheDriversOwnMessage()
        {
            string cpf = Banco.NovoCadastro();
            int codigo = NovaMensagem(cpf, NovoGrupo(cpf, "Operação"), "Texto");

            Assert.False(servico.MarcaVisualizada(new Visualizada { codigo = codigo, cpf = "000", dataVisualizacao = "01/02/2026 10:30:00" }).sucesso);
            Assert.True(servico.MarcaVisualizada(new Visualizada { codigo = codigo, cpf = cpf, dataVisualizacao = "01/02/2026 10:30:00" }).sucesso);
            // The day-first reading of 01/02/2026 must be stored as 1 February.
            Assert.Equal("2026-02-01 10:30", Banco.Valor("SELECT to_char(dtvisualizacao, 'YYYY-MM-DD HH24:MI') AS valor FROM avamobile_mensagem WHERE codigo = @p0", codigo));
            Assert.False(servico.MarcaVisualizada(new Visualizada { codigo = codigo, cpf = cpf, dataVisualizacao = "31/02/2026" }).sucesso);
        }
    }
}
