/*
 * Tests GNRE lot processing end to end against the shared test database. Lote seeds one freight
 * bill with its invoice, lot, registrations and GNRE parameters under a fresh random group number.
 * Processar runs the service on that lot, and Estado reduces the resulting rows to a
 * slash-separated status string that the tests compare. Lots that need two processing calls wait
 * just over a second between them. Some tests first seed an earlier failed transmission or a
 * pending receipt to exercise resending and polling.
 */
using System;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;
using DrateVio.Virtual.Types.Dratevioi;
using Xunit;
using GnreServico = DrateVio.Virtual.Services.Gnre.Gnre;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// xUnit runs the tests of classes sharing a collection name one at a time, so these never run
    /// in parallel with the other "Banco" classes that use the same database.
    /// </summary>
    [Collection("Banco")]
    public class GnreTests
    {
        /// <summary>
        /// Read once when the class is first used, then stored as the service configuration of
        /// every lot that Lote seeds.
        /// </summary>
        private static readonly string Serial = Banco.Certificado();

        /// <summary>A lot (number = group) with one freight bill collected in pUf, its invoice, registrations and GNRE parameters.</summary>
        private static int Lote(string pUf)
        {
            // Masking keeps g between 0 and 1073741823, at most ten digits, so "D13" always pads
            // it. For g = 42 the codes are "30000000000042" and "40000000000042".
            int g = Guid.NewGuid().GetHashCode() & 0x3fffffff;
            // The same g serves as group, lot number and bill number. "T" + g is stored as the
            // collection country, so the parametrization row matches only this lot. ON CONFLICT
            // lets every lot reuse one city row, and currval ties the group settings to the
            // parametrization row inserted just before in this batch.
            Banco.Sql(@"INSERT INTO cadastro (codigo, razaosocial, email, endereco, cidade, uf, cep, inscricaoestadual) VALUES
                (@p0, 'Transportes ' || @p0, 'gnre@transp.com.br', 'Rua A, 1', 'Cidade Gnre', @p2, 20000000, ''), (@p1, 'Destino ' || @p1, null, 'Rua B', 'Cidade Gnre', @p2, null, '456');
              INSERT INTO cidade_ibge VALUES ('BRA', @p2, 'Cidade Gnre', 3304557) ON CONFLICT DO NOTHING;
              INSERT INTO configuracao_servico VALUES (@p3, 1, @p4, null);
              INSERT INTO conhecimento (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, dtemissao, remetente, destinatario, chaveacessocte, valoricmsoutrauf, ufcoleta, paiscoleta, ncm)
                VALUES (@p3, 1, 1, 1, 0, 1, @p3, '2024-12-10', @p0, @p1, '3519', 150.5, @p2, @p5, '8703');
              INSERT INTO conhecimento_notafiscal (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, cnpjcpfcodigoemissor, numeronotafiscal, serienotafiscal, dtemissao)
                VALUES (@p3, 1, 1, 1, 0, 1, @p3, @p1, 123, '1', '2024-12-09');
              INSERT INTO documentoeletronico_lote (grupo, empresa, uf, tipodocumento, numerolote, usuario) VALUES (@p3, 1, @p2, 9, @p3, 7);
              INSERT INTO documentoeletronico_lote_documento (grupo, empresa, uf, tipodocumento, numerolote, filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerosequenciadocumento, cnpjcpfcodigoemissordocumento)
                VALUES (@p3, 1, @p2, 9, @p3, 1, 1, 0, 1, @p3, @p0);
              INSERT INTO gnre_parametrizacao (uf, pais, cnpjcpfcodigocredor, codigoprodutopadrao, codigonaturezasefaz) VALUES (@p2, @p5, '99999999000191', '20', '1');
              INSERT INTO gnre_parametrizacao_grupo_empresa VALUES (currval('gnre_parametrizacao_id_seq'), @p3, 1, 1, 1, 10, 2010, 1, 5);",
                "3" + g.ToString("D13"), "4" + g.ToString("D13"), pUf, g, Serial, "T" + g);
            return g;
        }

        private static RetornoWSDrateVio Processar(int pLote, string pUf)
        {
            // Company 1 and document type 9 match the seeded lot, and the lot number passed is the
            // group itself, as Lote stores it.
            return new GnreServico(Banco.Conexao).ProcessarLote(pLote, 1, pUf, 9, pLote);
        }

        /// <summary>Transmission/lot situations, slips with a barcode, payable total, error rows.</summary>
        private static object Estado(int pLote)
        {
            // The fields are transmission situation, lot situation, slips with a non-empty
            // barcode, payable total and error rows. The LEFT JOIN still yields a row before any
            // transmission exists. Ordering by descending id puts the newest transmission first
            // when an earlier one was seeded.
            return Banco.Valor(@"SELECT concat_ws('/', t.situacao, l.situacao, (SELECT count(*) FROM gnre_transmissao_guia WHERE idtransmissao = t.id AND codigobarras <> ''),
                (SELECT COALESCE(sum(valor), 0) FROM contaapagar a JOIN gnre_transmissao_guia g ON g.id = a.idgnretransmissaoguia WHERE g.idtransmissao = t.id),
                (SELECT count(*) FROM gnre_transmissao_retorno WHERE idtransmissao = t.id)) AS valor FROM documentoeletronico_lote l LEFT JOIN gnre_transmissao t USING (grupo) WHERE l.grupo = @p0 ORDER BY t.id DESC", pLote);
        }

        [Fact]
        public void LoteRJ_EnviadoEmProcessamentoDepoisProcessado()
        {
            int g = Lote("RJ");
            RetornoWSDrateVio r = Processar(g, "RJ");
            Assert.True(r.sucesso, r.mensagem);
            // After the first call the transmission is at 1 and the lot at 2, with no slip,
            // payable or error yet.
            Assert.Equal("1/2/0/0/0", Estado(g));
            Thread.Sleep(1100);
            // The second call, made after the wait, completes the lot: one slip with a barcode and
            // a payable of 150.50, the ICMS value Lote seeds.
            r = Processar(g, "RJ");
            Assert.True(r.sucesso, r.mensagem);
            Assert.Equal("3/3/1/150.50/0", Estado(g));
        }

        /// <summary>A lot whose earlier transmission ended in error.</summary>
        private static int LoteComErro(string pUf)
        {
            int g = Lote(pUf);
            // Seeds an earlier transmission at situation 2 with session '0' and sets the lot to
            // situation 5 before processing starts.
            Banco.Sql("INSERT INTO gnre_transmissao (grupo, empresa, uf, tipodocumento, numerolote, situacao, idsessao) VALUES (@p0, 1, @p1, 9, @p0, 2, '0'); UPDATE documentoeletronico_lote SET situacao = 5 WHERE grupo = @p0", g, pUf);
            return g;
        }

        [Fact]
        public void LoteRJ_ComErroEDuasNotas_ReenviadoEPagoUmaVez()
        {
            int g = LoteComErro("RJ");
            // Copies the invoice as number 124, so the bill carries two invoices.
            Banco.Sql("INSERT INTO conhecimento_notafiscal (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, cnpjcpfcodigoemissor, numeronotafiscal, serienotafiscal, dtemissao) " +
                "SELECT grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, cnpjcpfcodigoemissor, 124, serienotafiscal, dtemissao FROM conhecimento_notafiscal WHERE grupo = @p0", g);
            Assert.True(Processar(g, "RJ").sucesso);
            Thread.Sleep(1100);
            RetornoWSDrateVio r = Processar(g, "RJ");
            Assert.True(r.sucesso, r.mensagem);
            // Despite the two invoices only one slip is produced and paid, for the single 150.50
            // total.
            Assert.Equal("3/3/1/150.50/0", Estado(g));
            // The expected barcode prefix ends in 15050, the digits of that total.
            Assert.StartsWith("85800000015050", (string)Banco.Valor("SELECT g.codigobarras AS valor FROM gnre_transmissao_guia g JOIN gnre_transmissao t ON t.id = g.idtransmissao WHERE t.grupo = @p0", g));
        }

        [Fact]
        public void LotePortal_ComErroForaDoPtBR_ReenviadoEProcessado()
        {
            int g = LoteComErro("MG");
            // The assertion sits inside the lambda, so it is checked while Banco.ForaDoPtBR is in
            // effect. Here one call after the error is enough to reach the final state.
            Banco.ForaDoPtBR(() => { RetornoWSDrateVio r = Processar(g, "MG"); Assert.True(r.sucesso, r.mensagem); });
            Assert.Equal("3/3/1/150.50/0", Estado(g));
        }

        [Fact]
        public void LotePortal_MG_ConfiguracaoEnvioEResultado()
        {
            int g = Lote("MG");
            RetornoWSDrateVio r = Processar(g, "MG");
            Assert.True(r.sucesso, r.mensagem);
            // For MG a single call reaches the final state, where RJ needs two.
            Assert.Equal("3/3/1/150.50/0", Estado(g));
            // The due date is five days ahead, the same offset VencimentoECodigoProduto gets from
            // type 1 with value 5.
            Assert.Equal(DateTime.Today.AddDays(5), Banco.Valor("SELECT g.dtpagamento AS valor FROM gnre_transmissao_guia g JOIN gnre_transmissao t ON t.id = g.idtransmissao WHERE t.grupo = @p0", g));
        }

        [Fact]
        public void LotePortal_AguardandoDepoisRecusado()
        {
            int g = Lote("PE");
            // A one-slip lot for PE is sent to the reception service only to obtain a receipt
            // number.
            var lote = new TLote_GNRE { guias = new[] { new TLote_GNRETDadosGNRE { c01_UfFavorecida = TUf.PE, c02_receita = "100030", c06_valorPrincipal = "10.00", c42_identificadorGuia = "1" } } };
            var xml = new XmlDocument();
            // The writer from AppendChild adds its content to the document only when closed, so
            // the using block must end before DocumentElement is read.
            using (XmlWriter w = xml.CreateNavigator().AppendChild())
                new XmlSerializer(typeof(TLote_GNRE)).Serialize(w, lote);
            var recibo = GnreServico.ConvertNode<TRetLote_GNRE>(new GnreLoteRecepcao { gnreCabecMsgValue = new gnreCabecMsg { versaoDados = "1.00" } }.processar(xml.DocumentElement)).recibo.numero;
            // The receipt becomes the session id of a transmission already at situation 1, so
            // processing starts from that receipt.
            Banco.Sql("INSERT INTO gnre_transmissao (grupo, empresa, uf, tipodocumento, numerolote, situacao, idsessao) VALUES (@p0, 1, 'PE', 9, @p0, 1, @p1)", g, recibo);
            Assert.True(Processar(g, "PE").sucesso);
            // The first call changes nothing: both situations stay at 1.
            Assert.Equal("1/1/0/0/0", Estado(g));
            Thread.Sleep(1100);
            Assert.True(Processar(g, "PE").sucesso);
            // After the wait both reach 3 with no slip and no payable, and five error rows are
            // recorded.
            Assert.Equal("3/3/0/0/5", Estado(g));
        }

        [Theory]
        [InlineData("RJ", "DELETE FROM documentoeletronico_lote_documento WHERE grupo = @p0; DELETE FROM documentoeletronico_lote WHERE grupo = @p0", "não encontrado")]
        [InlineData("RJ", "UPDATE documentoeletronico_lote SET situacao = 4 WHERE grupo = @p0", "\"Impresso\"")]
        [InlineData("RJ", "DELETE FROM documentoeletronico_lote_documento WHERE grupo = @p0", "não possui itens")]
        [InlineData("RJ", "INSERT INTO documentoeletronico_lote_documento (grupo, empresa, uf, tipodocumento, numerolote) VALUES (@p0, 1, 'RJ', 9, @p0)", "mais de um item")]
        [InlineData("RJ", "UPDATE conhecimento SET valoricmsoutrauf = 0 WHERE grupo = @p0", "não possui Valor de ICMS")]
        [InlineData("RJ", "UPDATE conhecimento SET paiscoleta = 'ZZ' WHERE grupo = @p0", "Não há parâmetro de emissão de GNRE para o estado RJ")]
        [InlineData("RJ", "UPDATE gnre_parametrizacao SET cnpjcpfcodigocredor = ' ' WHERE pais = 'T' || @p0", "parâmetro de credor")]
        [InlineData("RJ", "DELETE FROM gnre_parametrizacao_grupo_empresa WHERE grupo = @p0", "para o Grupo")]
        [InlineData("RJ", "UPDATE gnre_parametrizacao_grupo_empresa SET codigohistorico = NULL WHERE grupo = @p0", "Histórico contábil")]
        [InlineData("RJ", "UPDATE gnre_parametrizacao_grupo_empresa SET reduzido = NULL WHERE grupo = @p0", "Conta Contábil")]
        [InlineData("ES", "SELECT @p0", "não homologado para a UF ES")]
        [InlineData("AM", "UPDATE conhecimento SET chaveacessocte = '' WHERE grupo = @p0", "Amazonas exige a chave de acesso")]
        [InlineData("RJ", "UPDATE cadastro SET email = NULL WHERE codigo = '3' || lpad(@p0::text, 13, '0')", "não possui e-mail")]
        [InlineData("MG", "UPDATE conhecimento SET destinatario = NULL WHERE grupo = @p0", "dados do destinatário")]
        [InlineData("AC", "UPDATE conhecimento SET remetente = NULL WHERE grupo = @p0", "dados do rementete")]
        public void Recusas(string pUf, string pSql, string pMensagem)
        {
            int g = Lote(pUf);
            // Every pSql receives g as @p0.
            Banco.Sql(pSql, g);
            RetornoWSDrateVio r = Processar(g, pUf);
            Assert.False(r.sucesso);
            Assert.Contains(pMensagem, r.mensagem);
        }

        [Fact]
        public void VencimentoECodigoProduto()
        {
            // Type 1 adds the value in days to today, so 5 gives today plus five.
            var p = new Gnre_Parametrizacao_Grupo_Empresa { IdTipoVencimentoGnre = 1, ValorTipoVencimentoGnre = 5 };
            Assert.Equal(DateTime.Today.AddDays(5), GnreServico.CalculaVencimentoGnre(p).Date);
            p.IdTipoVencimentoGnre = 2;
            p.ValorTipoVencimentoGnre = 31;
            DateTime mes = DateTime.Today.AddMonths(1);
            // Type 2 with 31 lands on the last day of next month, so 31 is capped at the month's
            // length, for example 28 when next month is a 28-day February. This comparison is
            // exact, so the result carries no time of day.
            Assert.Equal(new DateTime(mes.Year, mes.Month, DateTime.DaysInMonth(mes.Year, mes.Month)), GnreServico.CalculaVencimentoGnre(p));
            p.ValorTipoVencimentoGnre = null;
            // With no value the due date is today.
            Assert.Equal(DateTime.Today, GnreServico.CalculaVencimentoGnre(p).Date);
            int g = Lote("PE");
            // The key (g, 1, 1, 1, 0, 1, g) selects the bill Lote inserted, whose NCM is 8703.
            var cte = new BLL.Conhecimento(Banco.Conexao).Select(g, 1, 1, 1, 0, 1, g);
            var param = new BLL.Dratevioi.Gnre_Parametrizacao(Banco.Conexao).SelectByUF("PE", "T" + g);
            // With no NCM mapping, the default product code 20 from the parametrization is
            // returned.
            Assert.Equal(20L, GnreServico.GetCodigoProdutoSefaz(Banco.Conexao, param, cte));
            Banco.Sql("INSERT INTO gnre_parametrizacao_ncm VALUES (@p0, '8703', '77')", (int)param.id);
            // A mapping for the bill's NCM 8703 takes precedence, giving 77.
            Assert.Equal(77L, GnreServico.GetCodigoProdutoSefaz(Banco.Conexao, param, cte));
        }
    }
}
