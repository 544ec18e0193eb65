/*
 * Drives NFS-e issuing, cancelling, reprinting, return processing and queries through the MIGRATE_
 * classes, against a local HTTP service and the shared database. Each test instance takes a random
 * non-negative group g, and its constructor inserts that group's unit, series and NFS-e
 * configuration, so tests do not see each other's rows. Nota inserts a service invoice, Ler loads
 * it, Emitir issues it, and Campo and Voltar read or rewind stored columns. Request and reply XML
 * files go under a per-group temp folder that the configuration names.
 */
using System;
using System.IO;
using System.Linq;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Services.NFSe;
using DrateVio.Virtual.Services.WS.NFSe.Migrate.InvoiCyRecepcao;
using DrateVio.Virtual.Types.NFSe;
using DrateVio.Virtual.Types.NFSe.Enums;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>NFS-e through the InvoiCy stand-in (stubs/Servers/InvoiCy.asmx): a fresh group, unit, series and configuration per test.</summary>
    [Collection("Banco")]
    public class NFSeTests
    {
        /// <summary>
        /// Company, branch, unit, number differentiator and series passed to every call. They equal
        /// the 1, 1, 1, 0, 1 that the constructor and Nota insert.
        /// </summary>
        private const int E = 1, F = 1, U = 1, D = 0, S = 1;
        // its own connection: Emissao and Cancelamento open transactions on it
        private readonly AvaConnection conexao = new AvaConnection(Banco.Conexao.ProviderName, Banco.Conexao.ConnectionString);
        /// <summary>
        /// Masking the sign bit makes the GUID hash non-negative, so it formats without a minus
        /// sign; g = 42, for example, becomes the CNPJ 00000000000042.
        /// </summary>
        private readonly int g = Guid.NewGuid().GetHashCode() & 0x7fffffff;
        private readonly string pasta;

        public NFSeTests()
        {
            // Each group gets its own folder under the system temp path, and the configuration's
            // last value points at it.
            pasta = Path.Combine(Path.GetTempPath(), "dratevio-nfse", g.ToString());
            string cnpj = g.ToString("00000000000000");
            Banco.Sql("INSERT INTO unidade (grupo, empresa, filial, unidade, cnpj, razaosocial, inscricaomunicipal, codigomunicipio) VALUES (@p0, 1, 1, 1, @p1, 'Transportes Teste', '12345', '3550308')", g, cnpj);
            Banco.Sql("INSERT INTO serie VALUES (@p0, 1, 1, 'A1')", g);
            // The later URL is the local HTTP service on DRATEVIO_HTTP_PORT, or on 8080 when that
            // variable is unset. pasta is the folder where the XML files are written.
            Banco.Sql("INSERT INTO configuracao_nfse VALUES (@p0, 1, 1, 1, 2, @p1, 'DRATEVIO-COMUNICACAO', @p2, 2, 'http://127.0.0.1:1/', @p3, @p4, 0)", g,
                "DRATEVIO-PARCEIRO", cnpj, "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("DRATEVIO_HTTP_PORT") ?? "8080") + "/stubs/InvoiCy.asmx", pasta);
        }

        /// <summary>
        /// Inserts invoice n of this group with value 1500.00 and a fresh tomador. The optional
        /// arguments vary the ISS rate, the description and the electronic flag, which drive the
        /// outcomes tested below.
        /// </summary>
        private void Nota(int n, decimal aliquota = 5, string discriminacao = "Frete municipal", int eletronica = 1)
        {
            Banco.Sql("INSERT INTO notafiscalservico (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tomador, valorservico, aliquotaiss, " +
                "itemlistaservico, discriminacao, codigomunicipio, emissaoeletronica) VALUES (@p0, 1, 1, 1, 0, 1, @p1, @p2, 1500.00, @p3, '16.01', @p4, '3550308', @p5)",
                g, n, Banco.NovoCadastro(), aliquota, discriminacao, eletronica);
        }

        private Types.NotaFiscalServico Ler(int n) { return new BLL.NotaFiscalServico(conexao).Select(g, E, F, U, D, S, n); }
        /// <summary>
        /// Each call builds a new MIGRATE_Solicitacao and reloads the invoice, so a repeated call
        /// sees the state left by the previous one.
        /// </summary>
        private RetornoNFSe Emitir(int n) { return new MIGRATE_Solicitacao(conexao, g, E, F, U).Emissao(g, E, F, U, D, S, n, Ler(n)); }
        /// <summary>
        /// The column name is concatenated into the SQL, so only the literal names used in these
        /// tests are passed.
        /// </summary>
        private object Campo(int n, string coluna) { return Banco.Valor("SELECT " + coluna + " AS valor FROM notafiscalservico WHERE grupo = @p0 AND numero = @p1", g, n); }
        /// <summary>
        /// Clears the NFS-e number and the cancelled flag and sets the given situation, so the
        /// invoice can be processed again.
        /// </summary>
        private void Voltar(int n, int situacao) { Banco.Sql("UPDATE notafiscalservico SET situacaonfse = @p2, numeronfse = NULL, cancelado = false WHERE grupo = @p0 AND numero = @p1", g, n, situacao); }

        /// <summary>
        /// Builds a reply with one message that carries the given code and one document XML string,
        /// in the shape ProcessaRetornoNFSeEnvio takes.
        /// </summary>
        private static Invoicyretorno Retorno(int codigo, string documento)
        {
            return new Invoicyretorno { Mensagem = new[] { new InvoiCyRetornoMensagemItem { Codigo = codigo, Descricao = "msg",
                Documentos = new[] { new InvoiCyRetornoMensagemItemDocumentosItem { Documento = documento } } } } };
        }

        [Fact]
        public void Emissao_AuthorisesAndStoresRequestAndReply()
        {
            Nota(1);
            RetornoNFSe r = Emitir(1);
            Assert.Equal(SituacaoProcessamento.Sucesso, r.SituacaoProcessamento);
            Assert.Equal(SituacaoArquivo.Autorizado, r.SituacaoNFSe);
            // The issue itself stores the situation, NFS-e number 1 and an 8-character
            // verification code.
            Assert.Equal(3, Campo(1, "situacaonfse"));
            Assert.Equal("1", Campo(1, "numeronfse"));
            Assert.Equal(8, ((string)Campo(1, "codigoverificacao")).Length);
            // The reply is stored as XML in the file row with tipoarquivo 1.
            Assert.Contains("Invoicyretorno", (string)Banco.Valor("SELECT retorno AS valor FROM notafiscalservico_arquivonfse WHERE grupo = @p0 AND tipoarquivo = 1", g));
            // Exactly one request file for this invoice is written to SolicitacaoEmissao.
            Assert.Single(Directory.GetFiles(Path.Combine(pasta, "SolicitacaoEmissao"), "envio-0100001*.xml"));
        }

        [Fact]
        public void Emissao_Rejected999_MarksError()
        {
            // An ISS rate of 10 is what makes the service reject the invoice with code 999.
            Nota(1, aliquota: 10);
            RetornoNFSe r = Emitir(1);
            Assert.Equal(SituacaoArquivo.Erro, r.SituacaoNFSe);
            // The message has the form code-description. It is also stored in descsituacao, and
            // the invoice is flagged cancelled.
            Assert.StartsWith("999-Rejeição: alíquota do ISS", r.Mensagem);
            Assert.Equal(2, Campo(1, "situacaonfse"));
            Assert.Equal(r.Mensagem, Campo(1, "descsituacao"));
            Assert.Equal(true, Campo(1, "cancelado"));
        }

        [Fact]
        public void Emissao_Refusals()
        {
            Nota(1, eletronica: 0);
            Assert.Equal("Documento não é eletrônico.", Emitir(1).Mensagem);
            Nota(2);
            Emitir(2);
            // Once the first issue has been sent, a second issue of the same invoice is refused.
            Assert.Equal("Documento já foi enviado.", Emitir(2).Mensagem);
            // Invoice 9 was never inserted.
            Assert.Equal("Nota fiscal de serviço não encontrada.", Emitir(9).Mensagem);
            // what the document lacks: the batch's log, and the invoice is cancelled
            Nota(3, discriminacao: "");
            RetornoNFSe r = Emitir(3);
            Assert.Equal(SituacaoProcessamento.Falha, r.SituacaoProcessamento);
            Assert.Contains("Discriminação", r.Mensagem);
            Assert.Equal(true, Campo(3, "cancelado"));
        }

        [Fact]
        public void Emissao_TopLevelError_RollsBack()
        {
            // A communication key other than the configured one makes the whole request fail with
            // the service's code 4.
            Banco.Sql("UPDATE configuracao_nfse SET chavecomunicacao = 'OUTRA' WHERE grupo = @p0", g);
            Nota(1);
            RetornoNFSe r = Emitir(1);
            Assert.Equal(SituacaoProcessamento.Falha, r.SituacaoProcessamento);
            Assert.StartsWith("4 - Chave de comunicação", r.Mensagem);
            Assert.Equal(5, Campo(1, "situacaonfse"));
        }

        [Fact]
        public void Emissao_AlreadyProcessed111_RequeriesAndCommits()
        {
            Nota(1);
            Emitir(1);
            // Rewinding after a successful issue makes the next issue meet an already processed
            // document. The test expects a second query that records the authorisation.
            Voltar(1, 5);
            RetornoNFSe r = Emitir(1);
            Assert.Equal(SituacaoProcessamento.Sucesso, r.SituacaoProcessamento);
            Assert.Equal(SituacaoArquivo.Autorizado, r.SituacaoNFSe);
            Assert.Equal(3, Campo(1, "situacaonfse"));
            Assert.Equal("1", Campo(1, "numeronfse"));
        }

        [Fact]
        public void ReplyNotSaved_RollsBack()
        {
            Nota(1);
            Nota(2);
            // s exists before the folders are broken. Both calls use conexao, so InTransaction
            // shows whether the failed save left a transaction open.
            MIGRATE_Solicitacao s = new MIGRATE_Solicitacao(conexao, g, E, F, U);
            Emitir(1);
            // a file where the reply's folder should be: the reply can't be saved
            Directory.Delete(Path.Combine(pasta, "RetornoCancelamento"), true);
            // A plain file in place of the reply folder makes writing the cancellation reply fail.
            File.WriteAllText(Path.Combine(pasta, "RetornoCancelamento"), "");
            Assert.StartsWith("Ocorreu um erro ao tentar gravar o xml de Retorno", s.Cancelamento(g, E, F, U, D, S, 1, "x", Ler(1), 7).Mensagem);
            Assert.False(conexao.InTransaction);
            // The same trick applies to the issue reply folder, with invoice 2 not yet sent.
            Directory.Delete(Path.Combine(pasta, "RetornoEnvio"), true);
            File.WriteAllText(Path.Combine(pasta, "RetornoEnvio"), "");
            Assert.StartsWith("Ocorreu um erro ao tentar gravar o xml de Retorno", s.Emissao(g, E, F, U, D, S, 2, Ler(2)).Mensagem);
            Assert.False(conexao.InTransaction);
        }

        [Fact]
        public void ProcessaRetornoNFSeEnvio_OtherCodes()
        {
            Nota(1);
            MIGRATE_Solicitacao s = new MIGRATE_Solicitacao(conexao, g, E, F, U);
            // processa gives invoice 1 a reply with message code 100 and one document whose
            // situation code and NFS-e number vary. The protocol is P plus the code, so each
            // call's stored protocol can be told apart.
            Func<string, string, RetornoNFSe> processa = (cod, nfse) => s.ProcessaRetornoNFSeEnvio(g, E, F, U, D, S, 1, Retorno(100,
                "<Documento><DocNumero>1</DocNumero><DocProtocolo>P" + cod + "</DocProtocolo><Situacao><SitCodigo>" + cod + "</SitCodigo><SitDescricao>d</SitDescricao></Situacao>" +
                "<NFSe><NFSeNumero>" + nfse + "</NFSeNumero></NFSe></Documento>"));
            // Situation 105 leaves the invoice waiting and stores the protocol.
            Assert.Equal(SituacaoArquivo.Aguardando, processa("105", "").SituacaoNFSe);
            Assert.Equal(1, Campo(1, "situacaonfse"));
            Assert.Equal("P105", Campo(1, "protocoloenvio"));
            // Situation 100 with an empty NFS-e number cannot be identified, yet the protocol is
            // still stored.
            Assert.Contains("não foi possível identificar", processa("100", "").Mensagem);
            Assert.Equal("P100", Campo(1, "protocoloenvio"));
            // Any other situation code comes back as code-description.
            Assert.Equal("777-d", processa("777", "").Mensagem);
            // A top-level message code 9 with no document fails the processing.
            Assert.Equal(SituacaoProcessamento.Falha, s.ProcessaRetornoNFSeEnvio(g, E, F, U, D, S, 1, Retorno(9, null)).SituacaoProcessamento);
        }

        [Fact]
        public void Cancelamento_CancelsAuthorisedOnly()
        {
            Nota(1);
            Nota(2);
            Emitir(1);
            MIGRATE_Solicitacao s = new MIGRATE_Solicitacao(conexao, g, E, F, U);
            // Invoice 2 was never issued, so cancelling it is refused.
            Assert.Equal("Documento não pode ser cancelado, pois não está autorizado.", s.Cancelamento(g, E, F, U, D, S, 2, "Erro", Ler(2), 7).Mensagem);
            // The reason and user 7 are stored on the invoice together with the new situation.
            RetornoNFSe r = s.Cancelamento(g, E, F, U, D, S, 1, "Serviço não prestado", Ler(1), 7);
            Assert.Equal(SituacaoProcessamento.Sucesso, r.SituacaoProcessamento);
            Assert.Equal("101-Cancelamento de NFS-e homologado.", r.Mensagem);
            Assert.Equal(4, Campo(1, "situacaonfse"));
            Assert.Equal("Serviço não prestado", Campo(1, "motivocancelamento"));
            Assert.Equal(7, Campo(1, "usuariocancelamento"));
            // the integrator holds it as cancelled: a second event is refused there
            Banco.Sql("UPDATE notafiscalservico SET situacaonfse = 3, cancelado = false WHERE grupo = @p0", g);
            // Only the local state was rewound, so the service refuses the second cancellation
            // with 999 and the stored situation stays at 3.
            Assert.Equal("999-A NFS-e não está autorizada.", s.Cancelamento(g, E, F, U, D, S, 1, "x", Ler(1), 7).Mensagem);
            Assert.Equal(3, Campo(1, "situacaonfse"));
        }

        [Fact]
        public void Reimpressao_SendsAndRecords()
        {
            Nota(1);
            Emitir(1);
            // The reprint request that is sent is stored in the file row with tipoarquivo 3.
            RetornoNFSe r = new MIGRATE_Solicitacao(conexao, g, E, F, U).Reimpressao(g, E, F, U, D, S, 1);
            Assert.Equal("Solicitação de Reimpressão Enviada com Sucesso.", r.Mensagem);
            Assert.StartsWith("<Envio>", (string)Banco.Valor("SELECT envio AS valor FROM notafiscalservico_arquivonfse WHERE grupo = @p0 AND tipoarquivo = 3", g));
        }

        [Fact]
        public void Retorno_AppliesStateOfTheRange()
        {
            Nota(1);
            // Rate 1 differs from the default 5. Invoice 2 is the one the return reports as
            // cancelled, with code 999.
            Nota(2, aliquota: 1);
            Emitir(1);
            Emitir(2);
            // Both invoices are rewound, so the return lookup, not the issue, sets their final
            // state.
            Voltar(1, 1);
            Voltar(2, 1);
            // One line comes back per invoice in number order, and each line has normal
            // processing.
            var linhas = new MIGRATE_Retorno(conexao, g, E, F, U).BuscarRetornoDiretorio(g, E, F, U, 1);
            Assert.Equal(new[] { SituacaoArquivo.Autorizado, SituacaoArquivo.Cancelado }, linhas.Select(l => l.SituacaoNFSe).ToArray());
            Assert.All(linhas, l => Assert.Equal(SituacaoProcessamento.Normal, l.SituacaoProcessamento));
            Assert.Equal(3, Campo(1, "situacaonfse"));
            Assert.Equal("1", Campo(1, "numeronfse"));
            Assert.Equal(2, Campo(2, "situacaonfse"));
            Assert.Equal("999", Campo(2, "codsituacao"));
            // The range 50 to 60 holds no invoices and yields one line with the service's code 8
            // message.
            RetornoNFSe vazio = new MIGRATE_Retorno(conexao, g, E, F, U).ProcessarRetorno(g, E, F, U, 50, 60, S).Single();
            Assert.Equal("8 - Nenhum documento localizado para a consulta.", vazio.Mensagem);
        }

        [Fact]
        public void Consulta_DANFSeAndXml()
        {
            Nota(1);
            Emitir(1);
            MIGRATE_Consulta c = new MIGRATE_Consulta(conexao, g, E, F, U);
            // ExportarDANFSe writes the PDF to a file and stores one binary row with tipo 1.
            // GerarDANFSeMemo returns the PDF as text and stores a row with tipo 10.
            RetornoNFSe r = c.ExportarDANFSe(g, E, F, U, D, S, 1);
            Assert.Equal(SituacaoProcessamento.Aprovado, r.SituacaoProcessamento);
            Assert.StartsWith("%PDF", File.ReadAllText(r.CaminhoDANFSe));
            Assert.Equal(1L, Banco.Valor("SELECT count(*) AS valor FROM notafiscalservico_arquivobinario WHERE grupo = @p0 AND tipo = 1", g));
            Assert.StartsWith("%PDF", c.GerarDANFSeMemo(g, E, F, U, D, S, 1));
            Assert.Equal(1L, Banco.Valor("SELECT count(*) AS valor FROM notafiscalservico_arquivobinario WHERE grupo = @p0 AND tipo = 10", g));
            // Invoice 2 was never inserted, so there is nothing sent to export.
            Assert.Equal(SituacaoProcessamento.NaoEnviado, c.ExportarDANFSe(g, E, F, U, D, S, 2).SituacaoProcessamento);
            Assert.StartsWith("<CompNfse><Nfse><Numero>1</Numero>", c.PegarXmlEnvioPrefeitura(g, E, F, U, D, S, 1));
            // Looking up by RPS key returns the same XML as looking up by document fields.
            Assert.Equal(c.PegarXmlEnvioPrefeitura(g, E, F, U, D, S, 1), c.PegarXmlEnvioPrefeituraPorChaveRPS(g, E, F, "01000010000000001"));
            // The integration XML is returned with its markup escaped, so the sent Envio element
            // appears as &lt;Envio&gt;.
            Assert.Contains("&lt;Envio&gt;", c.PegarXmlEnvioIntegracao(g, E, F, U, D, S, 1));
        }
    }
}
