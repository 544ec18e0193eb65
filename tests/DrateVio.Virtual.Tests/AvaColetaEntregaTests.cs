/*
 * Exercises the pickup-and-delivery web service against the test database by calling the service
 * class directly and reading its JSON answers with JavaScriptSerializer. Each test instance draws
 * its own group number and registered CPF, and the constructor seeds a vehicle, two occurrence
 * types, one bill with one invoice, and a manifest that carries that bill. The tests then check
 * both the answer fields and the rows the service wrote. Membership in the Banco collection makes
 * the shared configuration run first, and xUnit does not run tests of one collection in parallel.
 */
using System;
using System.Web.Script.Serialization;
using DrateVio.Virtual.Types.AvaColetaEntrega;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class AvaColetaEntregaTests
    {
        /// <summary>
        /// global:: is needed because, inside this namespace, AvaMobile would first resolve to the
        /// DrateVio.AvaMobile namespace.
        /// </summary>
        private readonly global::AvaMobile.AvaColetaEntrega servico = new global::AvaMobile.AvaColetaEntrega();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        // Grupo novo por teste; empresa 1, CT-e filial 1, unidade 1, diferenciador 0, série 1, número 500 com a NF 9001
        private readonly int g = Guid.NewGuid().GetHashCode() & 0x7fffffff;
        /// <summary>
        /// NovoCadastro registers the CPF with the name "Motorista " plus the CPF, which the
        /// manifest test expects back as the recipient's name; the plate gets four random hex
        /// characters so each instance has its own vehicle.
        /// </summary>
        private readonly string cpf = Banco.NovoCadastro(), placa = "ABC" + Guid.NewGuid().ToString("N").Substring(0, 4);

        /// <summary>
        /// xUnit builds a new instance for every test, so this seeding runs before each one under a
        /// new group.
        /// </summary>
        public AvaColetaEntregaTests()
        {
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo) VALUES (@p0, 1, @p1)", g, placa);
            // Occurrence 1 is flagged only for pickup/delivery and occurrence 2 only for journeys;
            // the listing test and the refusal test both depend on this split.
            Banco.Sql("INSERT INTO ocorrencia (grupo, empresa, codigo, descricao, utilizacoletaentrega, utilizajornada) VALUES (@p0, 1, 1, 'Entregue', true, false), (@p0, 1, 2, 'Refeição', false, true)", g);
            Banco.Sql("INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, destinatario, dtemissao) VALUES (@p0, 1, 1, 1, 0, 1, 500, @p1, '2026-02-01')", g, cpf);
            Banco.Sql("INSERT INTO conhecimento_notafiscal VALUES (@p0, 1, 1, 1, 0, 1, 500, '11222333000181', 9001, '1', '2026-01-31', 'NFE1')", g);
            Banco.Sql("INSERT INTO manifesto (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, motorista, veiculo) VALUES (@p0, 1, 1, 1, 0, 1, 77, @p1, @p2)", g, cpf, placa);
            // Links manifest 77 to bill 500 by the bill's full key, which is how the manifest's
            // document list finds the bill.
            Banco.Sql("INSERT INTO manifesto_documento VALUES (@p0, 1, 1, 1, 0, 1, 77, 1, 1, 0, 1, 500)", g);
        }

        /// <summary>
        /// Every argument is fixed except the bill number, the occurrence code and the invoice
        /// number, so each test changes only the value it is checking.
        /// </summary>
        private RetornoSincronizarOcorrencia Ocorrencia(int numero, int ocorrencia, int nota)
        {
            return json.Deserialize<RetornoSincronizarOcorrencia>(servico.SincronizarOcorrencia(g, 1, 1, 1, 0, 1, numero, placa, cpf, "02/02/2026 14:30:00", nota, ocorrencia,
                -23.5m, -46.6m, 1, 1, "CTE1", "Recebido pela portaria", 1.2, 0.8, 0.5, 3, 0, "11222333000181", "31/01/2026"));
        }

        [Fact]
        public void RetornarCadastroOcorrencia_ReturnsOnlyPickupAndDeliveryTypes()
        {
            RetornoRetornarCadastroOcorrencia ret = json.Deserialize<RetornoRetornarCadastroOcorrencia>(servico.RetornarCadastroOcorrencia(g, 1));
            Assert.True(ret.sucesso);
            // Assert.Single fails if the journey-only occurrence type is also returned.
            Assert.Equal("Entregue", Assert.Single(ret.ocorrencias).descricao);

            // a database failure: the app gets the message, the trace log the details
            string log = Banco.SemTabela("ocorrencia", () => ret = json.Deserialize<RetornoRetornarCadastroOcorrencia>(servico.RetornarCadastroOcorrencia(g, 1)));
            Assert.False(ret.sucesso);
            Assert.Contains("ocorrencia", ret.mensagem);
            // The answer names the missing table but carries no stack trace; the trace log
            // captured by SemTabela does.
            Assert.DoesNotContain("StackTrace", ret.mensagem);
            Assert.Contains("StackTrace", log);
        }

        [Fact]
        public void SincronizarOcorrencia_RecordsTheOccurrence()
        {
            RetornoSincronizarOcorrencia ret = Ocorrencia(500, 1, 9001);
            Assert.True(ret.sucesso, ret.mensagem);
            // Concatenating the delivered flag, the reformatted timestamp and the note checks all
            // three columns in one query on the new row's id.
            Assert.Equal("true 2026-02-02 14:30 Recebido pela portaria", Banco.Valor("SELECT entregue || ' ' || to_char(dtocorrencia, 'YYYY-MM-DD HH24:MI') || ' ' || observacao AS valor FROM conhecimento_ocorrencia WHERE id = @p0", ret.codigo));
        }

        [Fact]
        public void SincronizarOcorrencia_RefusesUnknownDocumentTypeOrInvoice()
        {
            // Each call breaks one rule: bill 501 does not exist, occurrence 2 is not for
            // pickup/delivery, and invoice 9002 is not on bill 500.
            Assert.Equal("Documento não encontrado.", Ocorrencia(501, 1, 0).mensagem);
            Assert.Equal("Ocorrência não cadastrada para coleta/entrega.", Ocorrencia(500, 2, 0).mensagem);
            Assert.Equal("Nota fiscal não pertence ao documento.", Ocorrencia(500, 1, 9002).mensagem);
            // A count of zero for the group shows that refused calls write no occurrence row.
            Assert.Equal(0L, Banco.Valor("SELECT count(*) AS valor FROM conhecimento_ocorrencia WHERE grupo = @p0", g));
        }

        [Fact]
        public void RetornarDocumentosComposicaoManifesto_ReturnsTheOpenManifestsBillsAndInvoices()
        {
            RetornoRetornarDocumentosComposicaoManifesto ret = json.Deserialize<RetornoRetornarDocumentosComposicaoManifesto>(servico.RetornarDocumentosComposicaoManifesto(g, 1, cpf));
            Assert.True(ret.sucesso);
            Assert.Equal(77, ret.manifesto);
            DocumentoManifesto doc = Assert.Single(ret.documentos);
            Assert.Equal(500, doc.numero);
            Assert.Equal("Motorista " + cpf, doc.nomeDestinatario);
            Assert.Equal("31/01/2026", Assert.Single(doc.notas).dtEmissao);

            // Closing the manifest leaves the driver with no open manifest, so the same call must
            // then fail.
            Banco.Sql("UPDATE manifesto SET dtencerramento = now() WHERE grupo = @p0", g);
            Assert.False(json.Deserialize<RetornoRetornarDocumentosComposicaoManifesto>(servico.RetornarDocumentosComposicaoManifesto(g, 1, cpf)).sucesso);
        }

        [Fact]
        public void TesteRetornaBlob_ReturnsTheStoredBytes()
        {
            // The alias "valor" is the column that Banco.Valor reads, so it also returns the
            // generated id.
            int id = (int)Banco.Valor("INSERT INTO arquivobinario (nomearquivo, conteudo) VALUES ('foto', @p0) RETURNING id AS valor", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, servico.TesteRetornaBlob(id));
        }

        [Fact]
        public void SaidaChegadaVeiculo_RecordsKnownVehiclesOnly()
        {
            RetornoSaidaChegadaVeiculo ret = json.Deserialize<RetornoSaidaChegadaVeiculo>(servico.saidaChegadaVeiculo(g, 1, cpf, placa, 120500, 1));
            Assert.True(ret.sucesso);
            Assert.Equal(120500, Banco.Valor("SELECT odometro AS valor FROM veiculo_saidachegada WHERE id = @p0 AND saidachegada = 1", ret.codigo));
            // A plate never inserted for the group is refused.
            Assert.False(json.Deserialize<RetornoSaidaChegadaVeiculo>(servico.saidaChegadaVeiculo(g, 1, cpf, "XXX0000", 1, 2)).sucesso);
        }

        [Fact]
        public void VerificaParametro_PrefersTheDriversValue()
        {
            // The row with an empty driver is the company default ('N'), and the row with this CPF
            // is the driver's own value ('S').
            Banco.Sql("INSERT INTO avamobile_parametro (grupo, empresa, parametro, motorista, valor) VALUES (@p0, 1, 'FOTO', '', 'N'), (@p0, 1, 'FOTO', @p1, 'S')", g, cpf);
            using (BLL.AvaColetaEntrega bll = new BLL.AvaColetaEntrega(Banco.Conexao))
            {
                Assert.Equal("S", bll.VerificaParametro(g, 1, cpf, "FOTO").SelectSingleNode("//valor").InnerText);
                // A driver with no row of their own gets the default, and an unknown parameter
                // answers encontrado false.
                Assert.Equal("N", bll.VerificaParametro(g, 1, "outro", "FOTO").SelectSingleNode("//valor").InnerText);
                Assert.Equal("false", bll.VerificaParametro(g, 1, cpf, "X").SelectSingleNode("//encontrado").InnerText);
            }
        }
    }
}
