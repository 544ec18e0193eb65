// Stand-in for the national GNRE portal's GnreLoteRecepcao (www.gnre.pe.gov.br), which can't be had here, with the
// portal's shared parts: its per-state table and the result built from a kept lot (GnreResultadoLote, GnreConfigUF).
// processar checks the header and the lot, keeps it in a file under the temp folder and answers 100 with a receipt.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")]
    public class GnreLoteRecepcao : WebService
    {
        public gnreCabecMsg gnreCabecMsgValue;

        [WebMethod]
        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao/processar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")]
        public XmlNode processar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreLoteRecepcao")] XmlNode gnreDadosMsg)
        {
            GnrePortal.Cabecalho(gnreCabecMsgValue?.versaoDados);
            TLote_GNRE lote = GnrePortal.Ler<TLote_GNRE>(gnreDadosMsg);
            var ret = new TRetLote_GNRE { situacaoRecepcao = new TSituacao { codigo = "100", descricao = "Lote recebido com sucesso" } };
            if (lote.guias == null || lote.guias.Length == 0 || lote.guias.Any(g => string.IsNullOrEmpty(g.c42_identificadorGuia)))
                ret.situacaoRecepcao = new TSituacao { codigo = "102", descricao = "Lote sem guias ou guia sem identificador" };
            else
            {
                ret.recibo = new TRetLote_GNRERecibo { numero = DateTime.UtcNow.Ticks.ToString() };
                Directory.CreateDirectory(GnrePortal.Pasta);
                File.WriteAllText(Path.Combine(GnrePortal.Pasta, ret.recibo.numero + ".xml"), gnreDadosMsg.OuterXml);
            }
            return GnrePortal.Xml(ret);
        }
    }

    /// <summary>The portal's state table, its kept lots and the fixed-width result of a lot.</summary>
    public static class GnrePortal
    {
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "dratevio-gnre-portal");

        /// <summary>States served by the portal and the additional fields each requires for revenue 100030.</summary>
        public const string Estados = "AC:24,25,26;AL:65;AM:95;AP:103;BA:81;CE:104;DF:;GO:102;MA:93;MG:45;MS:88;PA:100;PB:99;PE:;PI:;PR:;RN:61;RO:89;RR:36;RS:74;SC:;SE:78;TO:72";
        /// <summary>States that also require the recipient (c35, c37) and the product (c26).</summary>
        public const string ExigemDestinatario = "MG,BA", ExigemProduto = "PE,MG,BA";

        /// <summary>The additional field codes of a state, or null when the portal does not serve it.</summary>
        public static int[] Campos(string pUf)
        {
            string linha = Estados.Split(';').FirstOrDefault(e => e.StartsWith(pUf + ":"));
            return linha?.Substring(3).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        }

        public static void Cabecalho(string pVersao)
        {
            if (pVersao != "1.00")
                throw new SoapException("versaoDados " + pVersao + " não suportada", SoapException.ClientFaultCode);
        }

        public static T Ler<T>(XmlNode pNo)
        {
            using (var leitor = new XmlNodeReader(pNo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        public static XmlNode Xml(object pObjeto)
        {
            var documento = new XmlDocument();
            using (XmlWriter escritor = documento.CreateNavigator().AppendChild())
                new XmlSerializer(pObjeto.GetType()).Serialize(escritor, pObjeto);
            return documento.DocumentElement;
        }

        /// <summary>
        /// Header '0', then per guide a type-1 line (status 0 with due date, amounts and barcode, or status 1 when refused)
        /// and one type-2 line per refusal, then trailer '9'.
        /// </summary>
        public static string Resultado(string pRecibo, TLote_GNRE pLote)
        {
            var texto = new StringBuilder("0" + pRecibo + "\n");
            int n = 0;
            foreach (TLote_GNRETDadosGNRE g in pLote.guias)
            {
                string seq = (++n).ToString("D4");
                string uf = g.c01_UfFavorecida.ToString();
                int[] campos = Campos(uf);
                decimal valor;
                decimal.TryParse(g.c06_valorPrincipal, NumberStyles.Number, CultureInfo.InvariantCulture, out valor);
                var erros = new[]
                {
                    campos == null ? "c01_UfFavorecida|201|UF não atendida pelo portal GNRE" : null,
                    g.c02_receita != "100030" ? "c02_receita|202|Receita inválida" : null,
                    valor <= 0 ? "c06_valorPrincipal|206|Valor principal inválido" : null,
                    string.IsNullOrEmpty(g.c03_idContribuinteEmitente?.Item) || string.IsNullOrEmpty(g.c16_razaoSocialEmitente) ? "c03_idContribuinteEmitente|203|Emitente não informado" : null,
                    g.c19_municipioEmitente?.Length != 5 ? "c19_municipioEmitente|219|Município do emitente não informado" : null,
                    ExigemDestinatario.Contains(uf) && string.IsNullOrEmpty(g.c35_idContribuinteDestinatario?.Item) ? "c35_idContribuinteDestinatario|235|Destinatário não informado" : null,
                    ExigemProduto.Contains(uf) && string.IsNullOrEmpty(g.c26_produto) ? "c26_produto|226|Produto não informado" : null,
                    string.IsNullOrEmpty(g.c04_docOrigem) ? "c04_docOrigem|204|Documento de origem não informado" : null,
                    string.IsNullOrEmpty(g.c14_dataVencimento) ? "c14_dataVencimento|214|Data de vencimento não informada" : null
                }.Concat((campos ?? new int[0]).Where(c => g.c39_camposExtras == null || !g.c39_camposExtras.Any(e => e.codigo == c)).Select(c => "c39_camposExtras|239|Campo adicional " + c + " não informado"))
                 .Where(e => e != null).ToArray();
                char[] linha = new string(' ', 1070).ToCharArray();
                Put(linha, 0, "1" + seq + (erros.Length == 0 ? "0" : "1"));
                if (erros.Length == 0)
                {
                    string centavos = ((long)(valor * 100)).ToString("D15");
                    Put(linha, 892, DateTime.ParseExact(g.c14_dataVencimento, "yyyy-MM-dd", CultureInfo.InvariantCulture).ToString("ddMMyyyy"));
                    Put(linha, 918, centavos + new string('0', 45));
                    Put(linha, 1026, GerarDocumentoArrecadacaoWS.CodigoBarras((double)valor, pRecibo + seq));
                }
                texto.Append(new string(linha)).Append('\n');
                foreach (string[] e in erros.Select(e => e.Split('|')))
                    texto.Append("2" + seq + e[0].PadRight(30) + e[1] + e[2].PadRight(100)).Append('\n');
            }
            return texto.Append("9" + n.ToString("D4")).ToString();
        }

        private static void Put(char[] pLinha, int pPosicao, string pTexto)
        {
            pTexto.CopyTo(0, pLinha, pPosicao, pTexto.Length);
        }
    }
}
