/*
 * Exercises report printing through ImpRPT.SolicitarRPT and e-mail attachment generation through
 * LogEmailEnviado.GerarAnexo against the shared test database. Relatorio builds one report whose
 * items each name an output file and pass Numero = 123, and Imprimir wraps that report in a
 * one-report request. The SolicitarRPT tests check the generated PDF and text, the failure
 * messages, and that working folders are removed afterwards. Documento inserts a numbered CT-e or
 * NF-e, its form and a logemailenviado row, and GerarAnexo turns that row into stored XML and PDF
 * attachments.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using DrateVio.Virtual.Services.WebRPT;
using DrateVio.Virtual.Util.Structs.WebRPT;
using Xunit;

namespace DrateVio.Virtual.Tests
{
    /// <summary>
    /// Belongs to the "Banco" collection, so xUnit does not run it in parallel with other classes
    /// that share and change the same database and settings.
    /// </summary>
    [Collection("Banco")]
    public class LogEmailEnviadoTests
    {
        /// <summary>
        /// Builds one Rpt named dacte.rpt from the raw form bytes, with one ImpItem per output name
        /// and a connection to the test database. Each item carries only Numero = 123. The tests
        /// choose a .pdf or .txt name to get a PDF or a text file.
        /// </summary>
        private static Rpt Relatorio(byte[] pRpt, params string[] pArquivos)
        {
            var itens = new List<ImpItem>();
            foreach (string a in pArquivos)
                itens.Add(new ImpItem { NomePDF = a, ParamList = new List<Param> { new Param { Nome = "Numero", Value = "123" } } });
            return new Rpt { Nome = "dacte.rpt", arquivoRPT = pRpt, conexaoBD = new ConexaoBD { Servidor = "127.0.0.1", Porta = Banco.Porta, Banco = Banco.Nome, Usuario = "postgres" }, ImpList = itens };
        }

        /// <summary>
        /// Sends a version 1.00 request holding exactly one report. A null pRpt gives a report with
        /// no form bytes, and the tests expect that request to fail while the form is written to
        /// disk.
        /// </summary>
        private static RetSolicImp Imprimir(byte[] pRpt, params string[] pArquivos)
        {
            return new ImpRPT().SolicitarRPT(new SolicImp { Versao = "1.00", RptList = new List<Rpt> { Relatorio(pRpt, pArquivos) } });
        }

        [Fact]
        public void SolicitarRPT_GeraPdfETexto_OuFalha()
        {
            // The form is UTF-8 text with a {?Numero} placeholder. Results come back in item
            // order, so index 0 is the PDF and index 1 is the text file.
            RetSolicImp r = Imprimir(Encoding.UTF8.GetBytes("DACTE nº {?Numero}"), "CT-e_123.pdf", "CT-e_123.txt");
            Assert.Equal(Situacaoprocessamento.Sucesso, r.SituacaoProcessamento);
            Assert.Equal("CT-e_123.pdf", r.retimplist[0].NomeArquivoGerado);
            Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(r.retimplist[0].ArquivoGerado));
            // In the PDF the line is a literal string followed by the ' show-text operator, with º
            // stored as one Windows-1252 byte; that is why the check decodes with code page 1252
            // and uses the \xba escape.
            Assert.Contains("(DACTE n\xba 123) '", Encoding.GetEncoding(1252).GetString(r.retimplist[0].ArquivoGerado));
            // The text output is UTF-8 and may carry surrounding whitespace, so it is trimmed
            // before the comparison.
            Assert.Equal("DACTE nº 123", Encoding.UTF8.GetString(r.retimplist[1].ArquivoGerado).Trim());
            Rpt formulario = Relatorio(Encoding.UTF8.GetBytes("DACTE nº {?Numero}"), "c.txt");
            // A form name that includes a folder part still succeeds.
            formulario.Nome = "Formularios/dacte.rpt";
            Assert.Equal(Situacaoprocessamento.Sucesso, new ImpRPT().SolicitarRPT(new SolicImp { Versao = "1.00", RptList = new List<Rpt> { formulario } }).SituacaoProcessamento);

            r = Imprimir(null, "a.pdf");
            Assert.Equal(Situacaoprocessamento.Falha, r.SituacaoProcessamento);
            Assert.StartsWith("Erro ao gravar RPT em disco", r.MensagemResposta);
            // The form asks for Serie, which no item passes, so the message names the missing
            // parameter.
            Assert.Contains("Missing parameter values: Serie", Imprimir(Encoding.UTF8.GetBytes("{?Numero} {?Serie}"), "a.pdf").MensagemResposta);
        }

        [Fact]
        public void SolicitarRPT_DoisRelatorios_GeraOsDoisERemoveAPasta()
        {
            // Counting the subfolders of TempRPT before and after the requests shows that each
            // request removes the folder it created.
            string temp = Path.Combine(DrateVio.Helpers.Ambiente.AppDirectory.FullName, "TempRPT");
            Directory.CreateDirectory(temp);
            int pastas = Directory.GetDirectories(temp).Length;
            byte[] rpt = Encoding.UTF8.GetBytes("DACTE nº {?Numero}");
            // Two reports in one request each produce their own result, in list order.
            RetSolicImp r = new ImpRPT().SolicitarRPT(new SolicImp { Versao = "1.00", RptList = new List<Rpt> { Relatorio(rpt, "a.txt"), Relatorio(rpt, "b.txt") } });
            Assert.Equal(Situacaoprocessamento.Sucesso, r.SituacaoProcessamento);
            Assert.Equal("a.txt b.txt", r.retimplist[0].NomeArquivoGerado + " " + r.retimplist[1].NomeArquivoGerado);
            // the first fails, the second is generated: the request failed
            r = new ImpRPT().SolicitarRPT(new SolicImp { Versao = "1.00", RptList = new List<Rpt> { Relatorio(null, "a.txt"), Relatorio(rpt, "b.txt") } });
            Assert.Equal(Situacaoprocessamento.Falha, r.SituacaoProcessamento);
            Assert.StartsWith("Erro ao gravar RPT em disco", r.MensagemResposta);
            // The count equals the starting count even after the failed request, so the folder is
            // also removed on failure.
            Assert.Equal(pastas, Directory.GetDirectories(temp).Length);
        }

        [Fact]
        public void SolicitarRPT_PastaConfiguradaERptNoCaminho()
        {
            // A unique folder under the system temp path holds the form file as its only entry.
            string pasta = Path.Combine(Path.GetTempPath(), "dratevio-rpt-" + Guid.NewGuid().ToString("N")), arquivo = Path.Combine(pasta, "dacte.rpt");
            Directory.CreateDirectory(pasta);
            File.WriteAllText(arquivo, "DACTE nº {?Numero}");
            // No form bytes are sent. With utilizarcaminhorpt on, the form is read from
            // caminhoRPT, so the null that fails in the other tests succeeds here.
            Rpt rpt = Relatorio(null, "a.pdf");
            rpt.caminhoRPT = arquivo;
            // caminhogerartemporario sends the working folders into the test folder, so the check
            // below can see what was left there.
            Banco.Ajuste("caminhogerartemporario", pasta);
            Banco.Ajuste("utilizarcaminhorpt", "true");
            try
            {
                Assert.Equal(Situacaoprocessamento.Sucesso, new ImpRPT().SolicitarRPT(new SolicImp { Versao = "1.00", RptList = new List<Rpt> { rpt } }).SituacaoProcessamento);
                // the form read from its own path stays, the request's folder is gone
                Assert.Equal(new[] { arquivo }, Directory.GetFileSystemEntries(pasta));
            }
            finally
            {
                // Both settings are reset to null in finally, so later tests in the collection do
                // not inherit them even when an assertion fails.
                Banco.Ajuste("caminhogerartemporario", null);
                Banco.Ajuste("utilizarcaminhorpt", null);
            }
        }

        /// <summary>A document 1/1/1/1 (CFOP, natureza, usuário 1) of the type, numbered above the others, its form and an e-mail log row; returns (sequencia, chave, numero).</summary>
        private static Tuple<int, string, int> Documento(int pTipo, string pIdentificador = null)
        {
            // Type 57 uses conhecimento and any other type uses notafiscalsaida. The key is a
            // fresh GUID without dashes, so each document's XML and attachment names are unique.
            string tabela = pTipo == 57 ? "conhecimento" : "notafiscalsaida", chave = Guid.NewGuid().ToString("N");
            // The number is the table's maximum plus one, or 1 when the table is empty, which puts
            // this document above all existing ones.
            int numero = Convert.ToInt32(Banco.Valor("SELECT coalesce(max(numero), 0) + 1 AS valor FROM " + tabela));
            // The column list ends with cte, or with nfe plus an issuer CNPJ, depending on the
            // type. @p2 is the XML: it carries the key and a non-ASCII character that the
            // attachment test compares after UTF-8 decoding.
            Banco.Sql("INSERT INTO " + tabela + " (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, codigocfop, codigonatureza, codigousuario, xml, chaveacesso" +
                (pTipo == 57 ? "cte) VALUES (1, 1, 1, 1, 0, 1, @p0, 1, 1, 1, @p2, @p1)" : "nfe, cnpjcpfcodigoemissor) VALUES (1, 1, 1, 1, 0, 1, @p0, 1, 1, 1, @p2, @p1, '11222333000181')"), numero, chave, "<doc chave=\"" + chave + "\">ç</doc>");
            // ON CONFLICT DO NOTHING lets repeated calls reuse the unit parameter that names
            // danfe.rpt.
            Banco.Sql("INSERT INTO unidade_parametro VALUES (1, 1, 1, 1, @p0, 'danfe.rpt') ON CONFLICT DO NOTHING", pTipo);
            Banco.Conexao.ToString(); // the settings are read after Banco's setup
            // The form is written into the DrateVio.CaminhoSistema folder, which is created if
            // missing. Its NumeroInicial and Serie placeholders must appear filled in the
            // generated PDF.
            Directory.CreateDirectory(ConfigurationManager.AppSettings["DrateVio.CaminhoSistema"]);
            File.WriteAllText(Path.Combine(ConfigurationManager.AppSettings["DrateVio.CaminhoSistema"], "danfe.rpt"), "Documento {?NumeroInicial} série {?Serie}");
            // The log row points at the document's key unless pIdentificador is given; the error
            // test passes an empty or unmatched identifier here. RETURNING yields the new
            // sequencia.
            int seq = (int)Banco.Valor("INSERT INTO logemailenviado (tipodocumento, identificadordocumento) VALUES (@p0, @p1) RETURNING sequencia AS valor", pTipo, pIdentificador ?? chave);
            return Tuple.Create(seq, chave, numero);
        }

        [Theory]
        [InlineData(57, "cte", "CT-e")]
        [InlineData(55, "nfe", "NF-e")]
        public void GerarAnexo_XmlEPdf(int pTipo, string pSufixo, string pPrefixo)
        {
            var d = Documento(pTipo);
            Documento(pTipo); // a later document: the log row's own is printed
            // Success returns null, and the log row is kept.
            Assert.Null(new Services.DrateVioVirtual2.LogEmailEnviado(Banco.Conexao, "").GerarAnexo(d.Item1));
            Assert.Equal(1L, Banco.Valor("SELECT count(*) AS valor FROM logemailenviado WHERE sequencia = @p0", d.Item1));
            // The XML attachment is named key-suffix.xml, with cte or nfe as the suffix, and holds
            // the stored XML byte for byte in UTF-8.
            Assert.Equal("<doc chave=\"" + d.Item2 + "\">ç</doc>", Encoding.UTF8.GetString((byte[])Banco.Valor(
                "SELECT conteudoarquivo AS valor FROM logemailenviado_anexo WHERE sequencia = @p0 AND nomearquivo = @p1", d.Item1, d.Item2 + "-" + pSufixo + ".xml")));
            // The PDF attachment is named prefix_number-key.pdf. For example, CT-e number 7 with
            // key k gives CT-e_7-k.pdf.
            string pdf = Encoding.GetEncoding(1252).GetString((byte[])Banco.Valor("SELECT conteudoarquivo AS valor FROM logemailenviado_anexo WHERE sequencia = @p0 AND nomearquivo = @p1",
                d.Item1, pPrefixo + "_" + d.Item3 + "-" + d.Item2 + ".pdf"));
            Assert.StartsWith("%PDF-", pdf);
            // The placeholders hold this document's number and series 1, so the log row's own
            // document was printed and not the later one.
            Assert.Contains("(Documento " + d.Item3 + " série 1) '", pdf);
            // generated again, they replace the first ones
            new Services.DrateVioVirtual2.LogEmailEnviado(Banco.Conexao, "").GerarAnexo(d.Item1);
            // After a second run there are still two attachments, so regeneration replaces the
            // rows instead of adding to them.
            Assert.Equal(2L, Banco.Valor("SELECT count(*) AS valor FROM logemailenviado_anexo WHERE sequencia = @p0", d.Item1));
        }

        [Fact]
        public void GerarAnexo_Erros_NaoMudamOBanco()
        {
            var servico = new Services.DrateVioVirtual2.LogEmailEnviado(Banco.Conexao, "");
            // A sequence that matches no row raises a plain Exception that names the table.
            Assert.Equal("Registro na tabela \"LogEmailEnviado\" não encontrado.", Assert.Throws<Exception>(() => servico.GerarAnexo(int.MaxValue)).Message);
            // The attachment total is taken before the failing calls, so the last assertion can
            // show that none were added.
            long anexos = (long)Banco.Valor("SELECT count(*) AS valor FROM logemailenviado_anexo");
            var d = Documento(57, "");
            Assert.Equal("Campo \"IdentificadorDocumento\" não definido.", Assert.Throws<Exception>(() => servico.GerarAnexo(d.Item1)).Message);
            // An identifier that matches no document's key gives the not-found message, which
            // quotes the identifier.
            d = Documento(57, "sem-xml");
            Assert.Equal("XML do documento \"sem-xml\" não encontrado.", Assert.Throws<Exception>(() => servico.GerarAnexo(d.Item1)).Message);
            // The query assumes the two log rows created here have consecutive sequences; both
            // rows survive the errors.
            Assert.Equal(2L, Banco.Valor("SELECT count(*) AS valor FROM logemailenviado WHERE sequencia IN (@p0, @p1)", d.Item1 - 1, d.Item1));
            Assert.Equal(anexos, Banco.Valor("SELECT count(*) AS valor FROM logemailenviado_anexo"));
        }
    }
}
