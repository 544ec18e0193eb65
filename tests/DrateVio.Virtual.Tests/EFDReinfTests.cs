/*
 * Drives the EFD-Reinf service against the test database, signing with the certificate found by
 * Banco.Certificado. Declaracao builds a declaration for a fresh group: a service configuration
 * with the certificate serial, then one electronic-document lot per argument. Each lot holds
 * events of the listed types, and each event is inserted with its lot document and detail rows in
 * one CTE statement whose tail comes from Detalhe. The tests call ProcessaLoteReinf,
 * ProcessaDeclaracaoReinf or ConsultaRetornoFechamento and compare Estado's compact summary with
 * the expected result.
 */
using System;
using DrateVio.Virtual.Types.Dratevioi;
using Xunit;
using Reinf = DrateVio.Virtual.Services.EFDReinf.EFDReinf;

namespace DrateVio.Virtual.Tests
{
    [Collection("Banco")]
    public class EFDReinfTests
    {
        /// <summary>
        /// Static, so the store is searched once per class; if no certificate matches, indexing the
        /// empty result throws and the type fails to initialize.
        /// </summary>
        private static readonly string Serial = Banco.Certificado();

        /// <summary>Detail rows per event type, closing the CTE r (e = the new event's id, @p2 = the contributor's CNPJ).</summary>
        private static string Detalhe(string pTipo)
        {
            // {0} is the invoice's gross value and base and {1} the retention; the text adds CTE n
            // for the invoice and inserts its service-type row from n, so R-2010 yields gross
            // 1500, base 1500 and retention 165.
            const string nf = ", n AS (INSERT INTO reinf_declaracao_evento_nfs (idreinfdeclaracaoevento, seriedocto, numdocto, dtemissaonf, vlrbruto) SELECT id, '1', '123', '2025-01-10', {0} FROM e RETURNING idreinfdeclaracaoeventonfs AS nf) " +
                "INSERT INTO reinf_declaracao_evento_nfs_tiposervico (idreinfdeclaracaoeventonfs, tiposervico, vlrbaseret, vlrretencao) SELECT nf, '100000001', {0}, {1} FROM n";
            switch (pTipo)
            {
                // Every case must close the "r AS (" that Declaracao leaves open and then give the
                // statement's main query, either SELECT 1 or the invoice text.
                case "R-1000": return "INSERT INTO reinf_declaracao_evento_r1000 SELECT id, 'I', '2025-01', '2025-12', '99', '0', '0', '0', 0, 'Maria', '12345678909', '1133334444', NULL, 'm@t.com' FROM e) SELECT 1";
                // R-2010 and R-2020 put the contributor's CNPJ (@p2) in their third column, so the
                // event and its detail carry the same number.
                case "R-2010": return "INSERT INTO reinf_declaracao_evento_r2010 SELECT id, '1', @p2, '0', '99888777000166', '1', 1500, 1500, 165, 0, 0, 0 FROM e) " + string.Format(nf, 1500, 165);
                case "R-2020": return "INSERT INTO reinf_declaracao_evento_r2020 SELECT id, '1', @p2, '1', '55444333000122', '0', 2000, 2000, 220, 0, 0, 0 FROM e) " + string.Format(nf, 2000, 220);
                // R-2060 chains a second CTE, a, so the adjustment row can reference the new
                // activity row's id.
                case "R-2060": return "INSERT INTO reinf_declaracao_evento_r2060 SELECT id, 1, @p2, 10000, 450, 0 FROM e), a AS (INSERT INTO reinf_declaracao_evento_atividade_economica " +
                    "(idreinfdeclaracaoevento, codatividadeeconomica, vlrrecbrutaatividade, vlrbccprb, vlrcprbapur) SELECT id, '49302000', 10000, 10000, 450 FROM e RETURNING idreinfdeclaracaoeventoatividade AS a) " +
                    "INSERT INTO reinf_declaracao_evento_ajuste SELECT a, 1, 1, 'Ajuste', '2025-01-01', 10 FROM a";
                case "R-2099": return "INSERT INTO reinf_declaracao_evento_r2099 (idreinfdeclaracaoevento, cpfresp, nmresp, evtservtm, evtservpr, evtassdesprec, evtassdesprep, evtcomprod, evtcprb, evtpgtos) " +
                    "SELECT id, '12345678909', 'Maria', 'S', 'S', 'n', 'N', 'N', 'S', 'N' FROM e) SELECT 1";
                // R-9000 references an earlier receipt and event type, with no detail table of its
                // own.
                case "R-9000": return "INSERT INTO reinf_declaracao_evento_r9000 SELECT id, '1-X-999', '2025-01', 'R-2010' FROM e) SELECT 1";
                // Any other type, such as R-2098, R-1070 or R-4010, makes r a dummy query, so only
                // the event and its lot document are inserted.
                default: return "SELECT 1) SELECT 1";
            }
        }

        /// <summary>A declaration (id = group = fresh number) with its lots (1, 2, ...), each with events of the given types; returns the group.</summary>
        private static int Declaracao(params string[] pLotes)
        {
            // The group also serves as the declaration id, which is why Estado filters events by
            // idreinfdeclaracao = group.
            int g = Guid.NewGuid().GetHashCode() & 0x3fffffff;
            // The last eight digits of the group plus "000199" make 14 digits, so group 123 gives
            // "00000123000199".
            string cnpj = (g % 100000000).ToString("D8") + "000199";
            Banco.Sql("INSERT INTO configuracao_servico VALUES (@p0, 1, @p1, null); INSERT INTO reinf_declaracao (idreinfdeclaracao, grupo, empresa, perapur) VALUES (@p0, @p0, 1, '2025-01')", g, Serial);
            for (int l = 0; l < pLotes.Length; l++)
            {
                // Lots are numbered from 1 in argument order.
                Banco.Sql("INSERT INTO documentoeletronico_lote (grupo, empresa, uf, tipodocumento, numerolote, idreinfdeclaracao) VALUES (@p0, 1, 'SP', 168, @p1, @p0)", g, l + 1);
                // Types are separated by spaces, and events are inserted in that order, so
                // Estado's id order matches the string.
                foreach (string tipo in pLotes[l].Split(' '))
                    Banco.Sql("WITH e AS (INSERT INTO reinf_declaracao_evento (idreinfdeclaracao, idevento, tipoevento, nrinsccontribuinte, perapur) " +
                        "VALUES (@p0, 'ID1' || @p2 || '20250201120000' || lpad(nextval('reinf_declaracao_evento_idreinfdeclaracaoevento_seq')::text, 5, '0'), @p3, @p2, '2025-01') RETURNING idreinfdeclaracaoevento AS id), " +
                        "d AS (INSERT INTO documentoeletronico_lote_documento (grupo, empresa, uf, tipodocumento, numerolote, numerosequenciadocumento) SELECT @p0, 1, 'SP', 168, @p1, id FROM e), " +
                        "r AS (" + Detalhe(tipo), g, l + 1, cnpj, tipo);
            }
            return g;
        }

        /// <summary>
        /// Lot 1 unless given; company 1, SP and document type 168 match what Declaracao inserts.
        /// </summary>
        private static RetornoWSDrateVio Lote(int g, int pLote = 1)
        {
            return new Reinf(Banco.Conexao).ProcessaLoteReinf(g, 1, "SP", 168, pLote, 7);
        }

        /// <summary>Lot situations, then event situations (in order), then the codes of the documents' occurrences.</summary>
        private static object Estado(int g)
        {
            // Gives "lots/events/codes": for example, "1,3/0,0,3/" means lot 1 at situation 1 and
            // lot 2 at 3, three events at 0, 0 and 3, and no document occurrences.
            return Banco.Valor(@"SELECT concat_ws('/', (SELECT string_agg(situacao::text, ',' ORDER BY numerolote) FROM documentoeletronico_lote WHERE grupo = @p0),
                (SELECT string_agg(situacaoevento::text, ',' ORDER BY idreinfdeclaracaoevento) FROM reinf_declaracao_evento WHERE idreinfdeclaracao = @p0),
                COALESCE((SELECT string_agg(DISTINCT codigoretorno, ',') FROM documentoeletronico_lote_documento_ocorrencia WHERE grupo = @p0), '')) AS valor", g);
        }

        [Fact]
        public void ProcessaLoteReinf_AssinaEnviaEGravaRecibosEOcorrencias()
        {
            int g = Declaracao("R-1000 R-2010 R-2020 R-2060 R-2098 R-9000 R-2099");
            RetornoWSDrateVio r = Lote(g);
            Assert.True(r.sucesso, r.mensagem);
            // Events in order R-1000 to R-2099: the first four reach 3, R-2098 and R-9000 stop at
            // 2 with MS1006 and MS1050, and R-2099 stays at 1 while the lot is at 2.
            Assert.Equal("2/3,3,3,3,2,2,1/MS1006,MS1050", Estado(g));
            // Five receipts: the four events at 3 plus R-2099, whose document is already 3:100.
            Assert.Equal(5L, Banco.Valor("SELECT count(nrreciboevento) AS valor FROM reinf_declaracao_evento WHERE idreinfdeclaracao = @p0", g));
            Assert.Equal("3:100,3:100,3:100,3:100,2:1006,2:1050,3:100", Banco.Valor("SELECT string_agg(situacao || ':' || codigostatusresposta, ',' ORDER BY sequencia) AS valor FROM documentoeletronico_lote_documento WHERE grupo = @p0", g));
        }

        [Fact]
        public void ProcessaDeclaracaoReinf_DepoisConsultaRetornoFechamento_GravaOsTotais()
        {
            int g = Declaracao("R-2010 R-2020 R-2060", "R-2099");
            // Masks the stored CNPJ, so "00000123000199" becomes "00.000.123/0001-99", and the
            // declaration run must still succeed.
            Banco.Sql(@"UPDATE reinf_declaracao_evento SET nrinsccontribuinte = regexp_replace(nrinsccontribuinte, '(\d{2})(\d{3})(\d{3})(\d{4})', '\1.\2.\3/\4-') WHERE idreinfdeclaracao = @p0", g);
            Assert.True(new Reinf(Banco.Conexao).ProcessaDeclaracaoReinf(g, 7).sucesso);
            // Lot 2 holds only R-2099, which stays at 1 with its lot at 2 until
            // ConsultaRetornoFechamento moves both to 3.
            Assert.Equal("3,2/3,3,3,1/", Estado(g));
            RetornoWSDrateVio r = new Reinf(Banco.Conexao).ConsultaRetornoFechamento(g, 7);
            Assert.True(r.sucesso, r.mensagem);
            Assert.Equal("3,3/3,3,3,3/", Estado(g));
            // The stored closing totals repeat the detail values: 1500 and 165 from R-2010, the
            // R-2020 tomador with 2000 and 220, and 450 from R-2060.
            Assert.Equal("1500.00 116201 165.00/1 55444333000122 2000.00 220.00/299101 450.00", Banco.Valor(@"SELECT concat_ws('/',
                (SELECT t.vlrtotalbaseret || ' ' || i.crtom || ' ' || i.vlrcrtom FROM reinf_declaracao_evento_r2099_sumario_rtom t JOIN reinf_declaracao_evento_r2099_sumario_rtom_info i USING (idreinfdeclaracaoeventor2099rtom) WHERE t.idreinfdeclaracaoeventor2099 = s.id),
                (SELECT tpinsctomador || ' ' || nrinsctomador || ' ' || vlrtotalbaseret || ' ' || vlrtotalretprinc FROM reinf_declaracao_evento_r2099_sumario_rprest WHERE idreinfdeclaracaoeventor2099 = s.id),
                (SELECT crcprb || ' ' || vlrcrcprb FROM reinf_declaracao_evento_r2099_sumario_rcprb WHERE idreinfdeclaracaoeventor2099 = s.id)) AS valor
                FROM (SELECT idreinfdeclaracaoeventor2099 AS id FROM reinf_declaracao_evento_r2099 JOIN reinf_declaracao_evento USING (idreinfdeclaracaoevento) WHERE idreinfdeclaracao = @p0) s", g));
        }

        [Fact]
        public void ProcessaDeclaracaoReinf_LoteComFalhaSeguidoDeLoteAceito_Falha()
        {
            int g = Declaracao("R-2010 R-1070", "R-2020");
            RetornoWSDrateVio r = new Reinf(Banco.Conexao).ProcessaDeclaracaoReinf(g, 7);
            Assert.False(r.sucesso);
            Assert.Equal("Evento R-1070 não implementado.", r.mensagem);
            // Lot 1 stops on R-1070 and stays at 1 with its events at 0, yet lot 2 is still sent
            // and accepted; the overall result is failure.
            Assert.Equal("1,3/0,0,3/", Estado(g));
        }

        [Fact]
        public void ConsultaRetornoFechamento_ProtocoloDesconhecido_RecusaEGravaODocumento()
        {
            int g = Declaracao("R-2099");
            Assert.True(Lote(g).sucesso);
            // Replacing the receipt with an unknown one makes the closing query refer to a
            // protocol the service does not know.
            Banco.Sql("UPDATE reinf_declaracao_evento SET nrreciboevento = '0-X-0' WHERE idreinfdeclaracao = @p0", g);
            Assert.True(new Reinf(Banco.Conexao).ConsultaRetornoFechamento(g, 7).sucesso);
            // The query still reports success, but the lot ends at 5 and the event at 2 with
            // MS1050, and its document is recorded as 2/1050.
            Assert.Equal("5/2/MS1050", Estado(g));
            Assert.Equal("2/1050", Banco.Valor("SELECT situacao || '/' || codigostatusresposta AS valor FROM documentoeletronico_lote_documento WHERE grupo = @p0", g));
        }

        [Fact]
        public void Lote_ForaDaSituacao1_NaoEhEnviado()
        {
            int g = Declaracao("R-2010");
            // A lot already at situation 3 is skipped: success is reported, but the event stays at
            // 0 with no occurrences.
            Banco.Sql("UPDATE documentoeletronico_lote SET situacao = 3 WHERE grupo = @p0", g);
            Assert.True(Lote(g).sucesso);
            Assert.Equal("3/0/", Estado(g));
        }

        [Fact]
        public void LoteInexistente_Falha()
        {
            int g = Declaracao("R-2010");
            RetornoWSDrateVio r = Lote(g, 99);
            Assert.False(r.sucesso);
            // The message names the lot, group, company, UF and document type.
            Assert.Equal("Não foi possível localizar o lote Nr: 99 do Grupo: " + g + ", Empresa: 1, UF: SP e Tipo documento: 168.", r.mensagem);
        }

        [Fact]
        public void EventoNaoImplementado_FalhaOLoteSemEnviar()
        {
            int g = Declaracao("R-2010 R-1070");
            RetornoWSDrateVio r = Lote(g);
            Assert.False(r.sucesso);
            Assert.Equal("Evento R-1070 não implementado.", r.mensagem);
            Assert.Equal(g, r.grupo);
            // Nothing is sent: the lot stays at 1, both events stay at 0, and the answer still
            // carries the group.
            Assert.Equal("1/0,0/", Estado(g));
        }

        [Fact]
        public void LoteSemEventoConhecido_RecusadoComOcorrencia()
        {
            int g = Declaracao("R-4010");
            Assert.True(Lote(g).sucesso);
            // "5/0/" from Estado plus the lot occurrence "1/MS0001": the lot is refused at 5 with
            // no event processed.
            Assert.Equal("5/0//1/MS0001", Estado(g) + "/" + Banco.Valor("SELECT string_agg(codigostatusresposta || '/' || o.codigoretorno, ',') AS valor FROM documentoeletronico_lote JOIN documentoeletronico_lote_ocorrencia o USING (grupo) WHERE grupo = @p0", g));
        }

        [Fact]
        public void Valores_SaemNoFormatoDaCultura_ForaDoPtBRSaoRecusados()
        {
            int g = Declaracao("R-2010");
            // Under the invariant culture the call still reports success.
            Banco.ForaDoPtBR(() => Assert.True(Lote(g).sucesso));
            // The event, however, ends at 2 with MS1020 while the lot reaches 3.
            Assert.Equal("3/2/MS1020", Estado(g));
        }
    }
}
