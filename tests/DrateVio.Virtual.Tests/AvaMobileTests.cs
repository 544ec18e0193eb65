/*
 * Tests the mobile app's main web service, the purchase-order service and push notifications
 * through a local HTTP notification stub. Each instance draws a non-negative group number, and
 * devices, vehicles, parameters and orders are stored under it so tests do not see each other's
 * rows. Dispositivo registers a device and returns its code, and Recebidas asks the stub what it
 * received for one device id. Because of this, notification tests register devices first, send,
 * and then query the stub.
 */
using System;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;
using System.Xml;
using DrateVio.Virtual.Types.AvaMobile;
using DrateVio.Virtual.Types.AvaMobile.AvaMobile;
using DrateVio.Virtual.Types.AvaMobile.OrdemCompra;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class AvaMobileTests
    {
        private readonly global::AvaMobile.AvaMobile servico = new global::AvaMobile.AvaMobile();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly int g = Guid.NewGuid().GetHashCode() & 0x7fffffff;

        private string Recebidas(string pId)
        {
            XmlDocument xml = new XmlDocument();
            // The stub listens on the port from Banco.Http and answers XML whose text is what it
            // captured for that id; the text is empty when nothing arrived.
            xml.LoadXml(new WebClient().DownloadString("http://127.0.0.1:" + Banco.Http + "/stubs/Fcm.asmx/Recebidas?to=" + pId));
            return xml.InnerText;
        }

        private int Dispositivo(string pIdFirebase, string pSerial)
        {
            // Only the notification id and the serial vary between calls; the group is g.
            RetornoCodigo ret = json.Deserialize<RetornoCodigo>(servico.informacaoDispositivo("2.1", "16.10.0", "Samsung", "A10", "11", pIdFirebase, g, pSerial, "m@x.com", "11999"));
            Assert.True(ret.sucesso);
            return ret.codigo;
        }

        [Fact]
        public void versaoWebservice_ReadsTheSetting()
        {
            // Expects the same version string that Dispositivo sends as its second argument.
            Assert.Equal("16.10.0", json.Deserialize<RetornoVersaoWS>(servico.versaoWebservice()).versaows);
        }

        [Fact]
        public void LoginVehicleAndParameter_AnswerThroughThisService()
        {
            string cpf = Banco.NovoCadastro(), placa = "M" + g;
            // The two inserts run as one command; the fourth motorista value, 'x', is the password
            // VerificarLogin is called with.
            Banco.Sql("INSERT INTO motorista VALUES (@p0, @p1, 1, 'x'); INSERT INTO veiculo (grupo, empresa, codigo) VALUES (@p1, 1, @p2)", cpf, g, placa);
            Banco.Sql("INSERT INTO avamobile_parametro VALUES (@p0, 1, 'USAFOTO', '', 'S')", g);
            // These checks match the raw JSON text instead of deserializing it.
            Assert.Contains("\"encontrado\":true", servico.VerificarLogin(cpf, "x"));
            Assert.Contains("\"encontrado\":true", servico.VerificarVeiculo(placa));
            Assert.Contains("S", servico.VerificaParametro(g, 1, cpf, "USAFOTO").OuterXml);
        }

        [Fact]
        public void sugerirVeiculo_GivesTheLastVehicleUsed()
        {
            string cpf = Banco.NovoCadastro();
            // Before any movement is recorded, no vehicle is suggested.
            Assert.False(json.Deserialize<retornoSugerirVeiculo>(servico.sugerirVeiculo(g, 1, cpf)).encontrado);
            Banco.Sql("INSERT INTO veiculo (grupo, empresa, codigo, modelo) VALUES (@p0, 1, 'AAA1', 'Atego'), (@p0, 1, 'BBB2', 'Axor')", g);
            // BBB2 has the later movement (now versus a day earlier), and the test expects it
            // together with its model.
            Banco.Sql("INSERT INTO veiculo_saidachegada (grupo, empresa, veiculo, motorista, odometro, saidachegada, dtmovimento) VALUES " +
                "(@p0, 1, 'AAA1', @p1, 10, 1, now() - interval '1 day'), (@p0, 1, 'BBB2', @p1, 20, 2, now())", g, cpf);
            retornoSugerirVeiculo ret = json.Deserialize<retornoSugerirVeiculo>(servico.sugerirVeiculo(g, 1, cpf));
            Assert.True(ret.encontrado && ret.placa == "BBB2" && ret.modelo == "Axor");
        }

        [Fact]
        public void integrarArquivo_StoresTheBytes_RefusesBadBase64()
        {
            // Zero and 255 are included so the round trip must keep non-text byte values.
            byte[] bytes = { 0, 255, 7, 42 };
            RetornoCodigo ret = json.Deserialize<RetornoCodigo>(servico.integrarArquivo(1, g, 1, 1, 1, 0, 1, 500, 1, "123", "31/01/2026", "foto", "jpg", Convert.ToBase64String(bytes), 0, 1, 1, 2));
            Assert.True(ret.sucesso);
            // The returned code is the stored file's id, read back through the pickup/delivery
            // service.
            Assert.Equal(bytes, new global::AvaMobile.AvaColetaEntrega().TesteRetornaBlob(ret.codigo));
            RetornoCodigo ruim = json.Deserialize<RetornoCodigo>(servico.integrarArquivo(1, g, 1, 1, 1, 0, 1, 500, 1, "123", "", "foto", "jpg", "não é base64!", 0, 1, 1, 2));
            Assert.False(ruim.sucesso);
            // The failure message must mention Base-64, compared without regard to case.
            Assert.Contains("Base-64", ruim.mensagem, StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void informacaoDispositivo_RecordsThenUpdates()
        {
            int codigo = Dispositivo("fb-" + g, "SN1");
            // The same serial sent again with a new notification id returns the same code and
            // overwrites the stored id.
            Assert.Equal(codigo, Dispositivo("fb2-" + g, "SN1"));
            Assert.Equal("fb2-" + g, Banco.Valor("SELECT idfirebase AS valor FROM avamobile_dispositivo WHERE codigo = @p0", codigo));
        }

        [Fact]
        public void enviaNotificacao_ReachesTheDevice_AndAllDevices()
        {
            int codigo = Dispositivo("um-" + g, "SN1");
            Dispositivo("dois-" + g, "SN2");
            servico.enviaNotificacao("Carga", "Nova coleta " + g, codigo.ToString());
            Assert.Contains("Nova coleta " + g, Recebidas("um-" + g));
            // A notification sent to one device's code must not reach the other device.
            Assert.Equal("", Recebidas("dois-" + g));
            servico.enviaNotificacaoTodosDispositivos("Aviso", "Para todos " + g);
            Assert.Contains("Para todos " + g, Recebidas("dois-" + g));
            using (BLL.AvaMobile.AvaMobile bll = new BLL.AvaMobile.AvaMobile(Banco.Conexao))
                Assert.False(bll.enviaNotificacao("x", "y", "-1").sucesso);
        }

        [Fact]
        public void buscaOrdensPendentes_ListsOnlyOpenOrders()
        {
            string cpf = Banco.NovoCadastro();
            // Only Diesel is open (no dtbaixa); Pneu is already settled and must be left out.
            Banco.Sql("INSERT INTO ordemcompra (grupo, empresa, motorista, descricao, valor, dtbaixa) VALUES (@p0, 1, @p1, 'Diesel', 850.5, null), (@p0, 1, @p1, 'Pneu', 1200, now())", g, cpf);
            RetornoOrdens ret = json.Deserialize<RetornoOrdens>(new global::AvaMobile.AvaOrdemCompra().buscaOrdensPendentes(cpf));
            Ordem ordem = Assert.Single(ret.ordens);
            Assert.True(ret.sucesso && ordem.descricao == "Diesel" && ordem.valor == 850.5m);
            // With the table renamed away, the call fails and the trace log must name the table.
            string log = Banco.SemTabela("ordemcompra", () => ret = json.Deserialize<RetornoOrdens>(new global::AvaMobile.AvaOrdemCompra().buscaOrdensPendentes(cpf)));
            Assert.False(ret.sucesso);
            Assert.Contains("ordemcompra", log);
        }
    }
}
