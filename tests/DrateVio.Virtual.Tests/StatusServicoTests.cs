/*
 * Integration tests that run StatusServico.Consultar against the shared database behind Banco and
 * check the returned description and the rows written to logsistema. Each test inserts its own
 * unidade row under a random grupo and counts only log rows carrying that grupo, so rows from
 * other tests or earlier runs are not counted. Failures are expected as descriptions in the return
 * value, not as exceptions.
 */
using System;
using DrateVio.Virtual.Services.DrateVioVirtual2;
using DrateVio.Virtual.Types.DrateVioVirtual2;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// xUnit does not run tests of one collection in parallel, so these tests take turns on the
    /// shared database.
    /// </summary>
    [Collection("Banco")]
    public class StatusServicoTests
    {
        /// <summary>A new unit (grupo fresh) in the state and environment given; returns its grupo.</summary>
        private static int Unidade(string pUf, int pAmbiente)
        {
            // Clearing the sign bit keeps the grupo non-negative: a hash of -5 (0xFFFFFFFB)
            // becomes 0x7FFFFFFB, which is 2147483643.
            int grupo = Guid.NewGuid().GetHashCode() & 0x7fffffff;
            Banco.Sql("INSERT INTO unidade (grupo, empresa, filial, unidade, uf, ambientedocumentoeletronico) VALUES (@p0, 1, 1, 1, @p1, @p2)", grupo, pUf, pAmbiente);
            return grupo;
        }

        private static RetornoDrateVioVirtual2Simples Consultar(int pTipo, int pGrupo, string pContingencia = "")
        {
            using (StatusServico s = new StatusServico(Banco.Conexao, "chave"))
                return s.Consultar(pTipo, pGrupo, 1, 1, 1, pContingencia);
        }

        private static long Logs(int pGrupo)
        {
            // The solicitacao text must match exactly, trailing space included, and is fixed to
            // document type 57 with empresa, filial and unidade 1, as Unidade inserts them.
            return (long)Banco.Valor("SELECT count(*) AS valor FROM logsistema WHERE solicitacao = @p0 AND descricao = 'Consultar Status Servico'",
                "Tipo Documento: 57 Grupo: " + pGrupo + " Empresa: 1 Filial: 1 Unidade: 1 ");
        }

        [Fact]
        public void CTe_EmOperacao_ComLog()
        {
            int grupo = Unidade("SP", 2);
            RetornoDrateVioVirtual2Simples ret = Consultar(57, grupo);
            Assert.True(ret.Sucesso, ret.DescricaoRetorno);
            Assert.Equal("107 - Serviço em Operação", ret.DescricaoRetorno);
            Assert.Equal(1L, Logs(grupo));
            Assert.True(Consultar(57, grupo, "SVC-RS").Sucesso);
        }

        [Fact]
        public void CTe_Rejeitado_SemLog()
        {
            int grupo = Unidade("RS", 1);
            // Makes AC's production URL equal to its homologation URL; the test expects the call
            // to be rejected for an environment mismatch and, being rejected, to write no log. The
            // update is not undone, so it stays in the database for later tests.
            Banco.Sql("UPDATE estado_parametrodocumentoeletronico SET urlwebservicedocumentoeletronicoproducao = urlwebservicedocumentoeletronicohomologacao WHERE uf = 'AC'");
            Banco.Sql("UPDATE unidade SET uf = 'AC' WHERE grupo = @p0", grupo);
            RetornoDrateVioVirtual2Simples ret = Consultar(57, grupo);
            Assert.False(ret.Sucesso);
            Assert.Equal("252 - Rejeição: Ambiente informado diverge do Ambiente de recebimento", ret.DescricaoRetorno);
            Assert.Equal(0L, Logs(grupo));
        }

        [Fact]
        public void NFe_EmOperacao_NuncaLogado()
        {
            int grupo = Unidade("MG", 1);
            RetornoDrateVioVirtual2Simples ret = Consultar(55, grupo);
            Assert.True(ret.Sucesso, ret.DescricaoRetorno);
            Assert.Equal("107 - Serviço em Operação", ret.DescricaoRetorno);
            // The trailing space in the LIKE pattern keeps grupo 12 from matching a row for grupo
            // 123.
            Assert.Equal(0L, (long)Banco.Valor("SELECT count(*) AS valor FROM logsistema WHERE solicitacao LIKE @p0", "%Grupo: " + grupo + " %"));
        }

        [Fact]
        public void TipoNaoHomologado_E_Falhas_VoltamSemExcecao()
        {
            int grupo = Unidade("PR", 2);
            // An unknown type, a missing unit and an unconfigured contingency each come back as a
            // description rather than a thrown exception.
            Assert.Equal("Tipo de documento NFS-e não homologado para Consulta de Status de Serviço.", Consultar(2, grupo).DescricaoRetorno);
            Assert.Equal("Ao tentar consulta o status de serviço. Valor 999 inválido para TipoDocumento.", Consultar(999, grupo).DescricaoRetorno);
            Assert.Equal("Ao tentar consulta o status de serviço. Unidade 0/1/1/1 não cadastrada.", Consultar(55, 0).DescricaoRetorno);
            Assert.Equal("Ao tentar consulta o status de serviço. Serviço de status de NF-e não configurado para SVC-XX.", Consultar(55, grupo, "SVC-XX").DescricaoRetorno);
            // ON CONFLICT DO NOTHING lets the test rerun on the same database without a
            // duplicate-row error; since the URL is loopback port 1, only the message prefix is
            // checked.
            Banco.Sql("INSERT INTO estado_parametrodocumentoeletronico VALUES ('BRA', 'SVC-FORA', 57, 3, NULL, 'http://127.0.0.1:1/x.asmx') ON CONFLICT DO NOTHING");
            RetornoDrateVioVirtual2Simples fora = Consultar(57, grupo, "SVC-FORA");
            Assert.False(fora.Sucesso);
            Assert.StartsWith("Ao tentar consulta o status de serviço.", fora.DescricaoRetorno);
        }

        [Fact]
        public void QuickType_RetornoLogin_LeEEscreve()
        {
            QuickType.RetornoLogin login = QuickType.RetornoLogin.FromJson(
                "{\"S\":[{\"id\":\"7\",\"text\":\"Cargas\",\"menu\":{\"items\":[{\"id\":\"8\",\"text\":\"Nova\"}]}}],\"C\":{\"userName\":\"ana\"},\"success\":1}");
            Assert.Equal("Nova", login.S[0].Menu.Items[0].Text);
            Assert.Equal("ana", login.C.UserName);
            string json = QuickType.Serialize.ToJson(login);
            Assert.Contains("\"userName\":\"ana\"", json);
            Assert.Equal(1L, QuickType.RetornoLogin.FromJson(json).Success);
        }
    }
}
