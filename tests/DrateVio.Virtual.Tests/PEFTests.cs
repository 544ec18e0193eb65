/*
 * Exercises the freight payment operations of GPSPamcary against a local HTTP service reached
 * through each company's configured URL. NovoPEF creates a random group with a configuration, an
 * optional unit, a route, payment record 1 and two marked instalments. Every test works only on
 * that group and reads the stored row back through Pef. The tests cover contracts, trips,
 * instalments, tolls, routes, RNTRC and tag lookups, and failures when the URL is unreachable.
 */
using System;
using System.IO;
using DrateVio.Virtual.Services.PEF.Administradoras;
using DrateVio.Virtual.Services.Shared;
using DrateVio.Virtual.Types.PEF.Enums;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class PEFTests
    {
        /// <summary>
        /// Shared by all tests and used under a lock, because Random is not thread-safe.
        /// </summary>
        private static readonly Random sorteio = new Random();
        /// <summary>
        /// The service port comes from DRATEVIO_HTTP_PORT, or 8080 when that variable is unset.
        /// </summary>
        private static readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("DRATEVIO_HTTP_PORT") ?? "8080") + "/stubs/Pamcard.asmx";

        /// <summary>A company configured for the stand-in with contract 1 (route 350 km, category 2, toll form 2) and instalments 1 and 2 (filial 1, unidade 1).</summary>
        private static int NovoPEF(bool comFilial, out string contratado)
        {
            int g;
            // Next excludes its upper bound, so groups range from 100000 to int.MaxValue - 1,
            // which keeps each call's rows apart.
            lock (sorteio) g = sorteio.Next(100000, int.MaxValue);
            contratado = Banco.NovoCadastro();
            // The contracting CNPJ is g padded to 14 digits, and XML files go to a per-group pef-g
            // folder under the temp path.
            Banco.Sql("INSERT INTO pef_configuracao (grupo, empresa, url, cnpjcontratante, pastaxml) VALUES (@p0, 1, @p1, @p2, @p3)",
                g, Url, g.ToString("00000000000000"), Path.Combine(Path.GetTempPath(), "pef-" + g));
            // The unit's CNPJ is g + 1, computed as long so that a g near int.MaxValue does not
            // overflow.
            if (comFilial)
                Banco.Sql("INSERT INTO unidade (grupo, empresa, filial, unidade, cnpj) VALUES (@p0, 1, 1, 1, @p1)", g, (g + 1L).ToString("00000000000000"));
            Banco.Sql("INSERT INTO trajeto VALUES (@p0, 1, 1, 'Campinas-Curitiba', 3509502, 4106902, 350)", g);
            // The contracted party is also the driver. Payment 1 uses filial 1, unidade 1, route 1
            // and a freight value of 3000.
            Banco.Sql("INSERT INTO pagamentoeletronicofrete (grupo, empresa, sequencia, filial, unidade, contratado, motorista, placa, categoriaveiculo, trajeto, valorfrete, formapagamentovalepedagio) " +
                "VALUES (@p0, 1, 1, 1, 1, @p1, @p1, 'ABC1D23', '2', 1, 3000, 2)", g, contratado);
            Banco.Sql("INSERT INTO pagamentoeletronicofrete_documento VALUES (@p0, 1, 1, 'CTe 1234')", g);
            // Instalments 1 and 2, of 2000 and 1000, both belong to payment 1 and are marked.
            Banco.Sql("INSERT INTO contaapagar (grupo, empresa, filial, unidade, sequencia, valor, sequenciapef, marcadopef) VALUES (@p0, 1, 1, 1, 1, 2000, 1, true), (@p0, 1, 1, 1, 2, 1000, 1, true)", g);
            return g;
        }

        private static object Pef(int g, string coluna)
        {
            // The column name is concatenated into the SQL, so only the literal names used in
            // these tests are passed.
            return Banco.Valor("SELECT " + coluna + " AS valor FROM pagamentoeletronicofrete WHERE grupo = @p0 AND sequencia = 1", g);
        }

        [Fact]
        public void ContratoFrete_InsertsUpdatesAndClosesAtPamcard()
        {
            string contratado;
            int g = NovoPEF(true, out contratado);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            // The first insert succeeds and stores the CIOT number on the payment row.
            var ret = pamcard.InserirContratoFrete(1);
            Assert.Equal(SituacaoEnvio.Sucesso, ret.SituacaoEnvio);
            Assert.Equal(2, ret.CodigoSituacaoDrateVio);
            Assert.Equal(ret.NumeroCIOT, Pef(g, "numerociot"));
            Assert.Equal(38.40m, Pef(g, "valorpedagio")); // 3 plazas x 2 axles x 6.40, not 3840
            ret = pamcard.InserirContratoFrete(1); // code 5: synchronised instead
            Assert.Equal(SituacaoEnvio.Sucesso, ret.SituacaoEnvio);
            Assert.StartsWith("Viagem já havia sido cadastrada", ret.MensagemCompleta);
            // The update, the value change and the query run while the contract is open. Closing
            // then sets the internal situation and the closing date and writes the reply file.
            Assert.Equal(2, pamcard.AlterarContratoFrete(g, 1, 1).CodigoSituacaoDrateVio);
            Assert.Equal(SituacaoEnvio.Sucesso, pamcard.AlterarValoresContratoFrete(g, 1, 1).SituacaoEnvio);
            Assert.Equal("ABERTO", pamcard.ConsultarContratoFrete(g, 1, 1).CodigoSituacaoAdministradora);
            ret = pamcard.EncerrarContratoFrete(g, 1, 1);
            Assert.Equal(3, ret.CodigoSituacaoDrateVio);
            Assert.Equal(3, Pef(g, "situacaointerno"));
            Assert.NotEqual(DBNull.Value, Pef(g, "dtencerramento"));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "pef-" + g, "CloseFreightContract_1_retorno.xml")));
            Assert.Equal(SituacaoEnvio.Falha, pamcard.AlterarContratoFrete(g, 1, 1).SituacaoEnvio); // closed trip
            // Payment sequence 99 does not exist.
            Assert.Contains("não encontrado", pamcard.ConsultarContratoFrete(g, 1, 99).MensagemCompleta);
            // a failed query leaves the payment record as it was
            Banco.Sql("UPDATE pef_configuracao SET url = 'http://127.0.0.1:1/' WHERE grupo = @p0", g);
            Assert.Equal(SituacaoEnvio.Falha, pamcard.SincronizarContratoFrete(g, 1, 1).SituacaoEnvio);
            Assert.Equal("ENCERRADO", Pef(g, "situacaoadministradora"));
        }

        [Fact]
        public void AdministradoraInacessivel_InclusoesFalhamSemEsperarOConsole()
        {
            string contratado;
            int g = NovoPEF(true, out contratado);
            // An unreachable URL makes every call fail.
            Banco.Sql("UPDATE pef_configuracao SET url = 'http://127.0.0.1:1/' WHERE grupo = @p0", g);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            // Console input is swapped for a pipe that never delivers data and is restored in
            // finally, so any call that read the console would block.
            TextReader console = Console.In;
            Console.SetIn(new StreamReader(new System.IO.Pipes.AnonymousPipeServerStream(System.IO.Pipes.PipeDirection.In))); // a server's console: open, nobody types
            try
            {
                // Both inserts run on a worker thread, so the test can bound them at 20 seconds
                // instead of hanging.
                var inclusoes = System.Threading.Tasks.Task.Run(() => new[] { pamcard.InserirContratoFrete(1), pamcard.InserirViagem(1) });
                Assert.True(inclusoes.Wait(TimeSpan.FromSeconds(20)), "a inclusão esperou o console");
                // Each result must be a failure with code 1. Comparing one combined string shows
                // both values on a mismatch.
                Assert.All(inclusoes.Result, r => Assert.Equal(SituacaoEnvio.Falha + "/1", r.SituacaoEnvio + "/" + r.CodigoSituacaoDrateVio));
            }
            finally
            {
                Console.SetIn(console);
            }
        }

        [Fact]
        public void Viagem_InsertsUpdatesAndCancels()
        {
            string contratado;
            int g = NovoPEF(true, out contratado);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            var ret = pamcard.InserirViagem(1);
            Assert.Equal(SituacaoEnvio.Sucesso, ret.SituacaoEnvio);
            // The trip insert returns a 12-character CIOT, and a second insert reports the trip as
            // already registered.
            Assert.Equal(12, ret.NumeroCIOT.Length);
            Assert.StartsWith("Viagem já havia sido cadastrada", pamcard.InserirViagem(1).MensagemCompleta);
            Assert.Equal(2, pamcard.AlterarViagem(g, 1, 1).CodigoSituacaoDrateVio);
            // Synchronising returns the administrator's trip id that the insert stored.
            Assert.Equal(Pef(g, "idviagemadministradora"), pamcard.SincronizarViagem(g, 1, 1).IdViagemAdministradora);
            // Cancelling stores the reason, and a later query reports the same code 4.
            Assert.Equal(4, pamcard.CancelarContratoFrete(g, 1, 1, "Carga desistida").CodigoSituacaoDrateVio);
            Assert.Equal("Carga desistida", Pef(g, "motivocancelamento"));
            Assert.Equal(4, pamcard.ConsultarViagem(g, 1, 1).CodigoSituacaoDrateVio);
        }

        [Fact]
        public void Parcela_ReleasedPaidAndRefusedPaymentUnmarks()
        {
            string contratado;
            int g = NovoPEF(true, out contratado);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            pamcard.InserirContratoFrete(1);
            // Instalment 1 of the new contract starts with code 1.
            Assert.Equal(1, pamcard.ConsultarStatusParcela(g, 1, 1, 1, 1).CodigoSituacaoDrateVio);
            var ret = pamcard.PagarParcela(g, 1, 1, 1, 1);
            Assert.Equal(SituacaoEnvio.Sucesso, ret.SituacaoEnvio);
            // Paying records situation 5 and a payment date on the payable.
            Assert.Equal(5, Banco.Valor("SELECT situacaopef AS valor FROM contaapagar WHERE grupo = @p0 AND sequencia = 1", g));
            Assert.NotEqual(DBNull.Value, Banco.Valor("SELECT dtpagamentopef AS valor FROM contaapagar WHERE grupo = @p0 AND sequencia = 1", g));
            // A second payment is refused as already paid and unmarks the payable.
            ret = pamcard.PagarParcela(g, 1, 1, 1, 1);
            Assert.Equal(SituacaoEnvio.Falha, ret.SituacaoEnvio);
            Assert.Contains("já paga", ret.MensagemCompleta);
            Assert.Equal(false, Banco.Valor("SELECT marcadopef AS valor FROM contaapagar WHERE grupo = @p0 AND sequencia = 1", g));
            // Instalment 2 is set to situation 2, which AtualizarSituacaoParcela then reads back
            // and writes to the payable.
            Assert.Equal(2, pamcard.AlterarSituacaoParcela(g, 1, 1, 1, 2, 2).CodigoSituacaoDrateVio);
            Assert.Equal("2", pamcard.AtualizarSituacaoParcela(g, 1, 1, 1, 2).CodigoSituacaoAdministradora);
            Assert.Equal(2, Banco.Valor("SELECT situacaopef AS valor FROM contaapagar WHERE grupo = @p0 AND sequencia = 2", g));
            // Instalment 9 does not exist.
            Assert.Equal(SituacaoEnvio.Falha, pamcard.ConsultarStatusParcela(g, 1, 1, 1, 9).SituacaoEnvio);
        }

        [Fact]
        public void PedagioRotaRntrcETag()
        {
            string contratado;
            int g = NovoPEF(true, out contratado);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            pamcard.InserirContratoFrete(1);
            Assert.Equal(SituacaoEnvio.Sucesso, pamcard.AlterarSituacaoPegadio(g, 1, 1, 2).SituacaoEnvio);
            Assert.Equal("57.60", pamcard.BuscarValorValePedagio(g, 1, 1, 1, "3", 1).PedagioValor);
            // Including the same route twice returns the same id.
            string rota = pamcard.IncluirRota(g, 1, 1, 1, 1).RotaID;
            Assert.NotNull(rota);
            Assert.Equal(rota, pamcard.IncluirRota(g, 1, 1, 1, 1).RotaID);
            // A known document returns the driver's name and the TAC type. An unknown one gives
            // message code 6 without flagging an error.
            var rntrc = pamcard.ConsultarRNTRC(g, 1, 1, 1, contratado);
            Assert.Equal("Motorista " + contratado, rntrc.AnttNome);
            Assert.Equal("TAC", rntrc.AnttRntrcTipo);
            rntrc = pamcard.ConsultarRNTRC(g, 1, 1, 1, "99999999999999");
            Assert.Equal("6", rntrc.CodigoMensagemAdministradora);
            Assert.False(rntrc.Erro);
            // The plate is T plus the last six digits of g, so each group uses its own plate.
            string placa = "T" + (g % 1000000).ToString("000000");
            Assert.Equal("0", pamcard.IncluirAdesaoTagPedagio(g, 1, 1, 1, contratado, placa, "2", "TAG" + g).CodigoMensagemAdministradora);
            // The tag is looked up by plate alone.
            var tag = pamcard.ConsultarTagPedagio(g, 1, null, placa, null);
            Assert.Equal("TAG" + g, tag.Tag);
            Assert.Equal(contratado, tag.FavorecidoDocumentoNumero);
        }

        [Fact]
        public void TripRegisteredWithoutBranchTags_IsFoundChangedPaidAndClosed()
        {
            string contratado;
            // No unit exists when the contract is sent, so the contract is registered without the
            // branch tags. The unit is added afterwards.
            int g = NovoPEF(false, out contratado);
            var pamcard = new GPSPamcary(Banco.Conexao, g, 1);
            pamcard.InserirContratoFrete(1);
            Banco.Sql("INSERT INTO unidade (grupo, empresa, filial, unidade, cnpj) VALUES (@p0, 1, 1, 1, '11222333000181')", g);
            // A temp log file captures the retry message. LogAtual is cleared in finally, so other
            // tests do not write to this file.
            string log = Path.GetTempFileName();
            LogProvider.LogAtual = new LogProvider(log);
            try
            {
                Assert.Equal(2, pamcard.ConsultarContratoFrete(g, 1, 1).CodigoSituacaoDrateVio);
            }
            finally
            {
                LogProvider.LogAtual = null;
            }
            // The log shows that the query was resent without the branch tags.
            Assert.Contains("retransmitindo sem as tags da filial", File.ReadAllText(log));
            // Later calls on the same trip keep working.
            Assert.Equal(2, pamcard.AlterarContratoFrete(g, 1, 1).CodigoSituacaoDrateVio);
            Assert.Equal(SituacaoEnvio.Sucesso, pamcard.PagarParcela(g, 1, 1, 1, 1).SituacaoEnvio);
            Assert.Equal(3, pamcard.EncerrarContratoFrete(g, 1, 1).CodigoSituacaoDrateVio);
        }
    }
}
