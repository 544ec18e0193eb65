// Stand-in for SEFAZ-RJ's GerarDocumentoArrecadacaoWS (ICMS slips of the RJ freight bills), which can't be had here.
// enviarDados checks the issuer and the payment items, keeps the lot in a file under the temp folder and answers 14 with a
// session id; consultarDados answers 13 (processing) during the first second, then 0 with one slip per document
// (barcode, payment date and amounts computed from what was sent); an unknown session or another CNPJ is an error.
using System;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using DrateVio.Virtual.Services.WS.GNRE.RJ;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://www.openuri.org/")]
    public class GerarDocumentoArrecadacaoWS : WebService
    {
        public class LoteRJ
        {
            public Emitente Emitente;
            public Documento[] Documentos;
        }

        private static readonly string Pasta = Path.Combine(Path.GetTempPath(), "dratevio-gnre-rj");
        private static readonly XmlSerializer Serializador = new XmlSerializer(typeof(LoteRJ));

        [WebMethod]
        [SoapDocumentMethod("http://www.openuri.org/enviarDados", RequestNamespace = "http://www.openuri.org/", ResponseNamespace = "http://www.openuri.org/")]
        public ChamadaDadosWebServiceRefLote enviarDados(Emitente emitente, Documento[] documentos)
        {
            string erro = emitente == null || emitente.CnpjEmitente <= 0 ? "CNPJ do emitente não informado"
                : emitente.Email == null || !emitente.Email.Contains("@") ? "E-mail do emitente inválido"
                : documentos == null || documentos.Length == 0 || documentos.Any(d => d.ItensPagamentos == null || d.ItensPagamentos.Length == 0) ? "Documento sem itens de pagamento"
                : documentos.SelectMany(d => d.ItensPagamentos).Any(i => i.Cnpj != emitente.CnpjEmitente || !(i.ValorTotal > 0) || i.NotaFiscalNumero <= 0) ? "Item de pagamento inválido"
                : null;
            if (erro != null)
                return new ChamadaDadosWebServiceRefLote { Retorno = new Retorno { CodigoRetorno = 99, MensagemRetorno = erro } };
            string sessao = DateTime.UtcNow.Ticks.ToString();
            Directory.CreateDirectory(Pasta);
            using (var arquivo = File.Create(Path.Combine(Pasta, sessao + ".xml")))
                Serializador.Serialize(arquivo, new LoteRJ { Emitente = emitente, Documentos = documentos });
            return new ChamadaDadosWebServiceRefLote { IdSessao = sessao, Retorno = new Retorno { CodigoRetorno = 14, MensagemRetorno = "Lote recebido com sucesso" } };
        }

        [WebMethod]
        [SoapDocumentMethod("http://www.openuri.org/consultarDados", RequestNamespace = "http://www.openuri.org/", ResponseNamespace = "http://www.openuri.org/")]
        public ConsultaDadosWebService consultarDados(long cnpj, [XmlIgnore] bool cnpjSpecified, string idSessao)
        {
            string caminho = Path.Combine(Pasta, (idSessao ?? "").Replace("/", "") + ".xml");
            if (!File.Exists(caminho))
                return Falha(98, "Sessão " + idSessao + " não encontrada");
            LoteRJ lote;
            using (var arquivo = File.OpenRead(caminho))
                lote = (LoteRJ)Serializador.Deserialize(arquivo);
            if (lote.Emitente.CnpjEmitente != cnpj)
                return Falha(97, "CNPJ " + cnpj + " não confere com o da sessão");
            if (DateTime.Now - File.GetLastWriteTime(caminho) < TimeSpan.FromSeconds(1))
                return new ConsultaDadosWebService { Retorno = new Retorno { CodigoRetorno = 13, MensagemRetorno = "Lote em processamento" }, DocsRetorno = new DocumentoRetorno[0], ListaFalha = new Falha[0] };
            return new ConsultaDadosWebService
            {
                Retorno = new Retorno { CodigoRetorno = 0, MensagemRetorno = "Lote processado com sucesso" },
                ListaFalha = new Falha[0],
                DocsRetorno = lote.Documentos.Select((d, n) => new DocumentoRetorno
                {
                    DataPagamento = d.DataPagamento,
                    MsgInsercao = "Documento gerado",
                    NossoNumeroSEFAZ = idSessao + (n + 1),
                    ListaCodigoBarra = CodigoBarras(d.ItensPagamentos.Sum(i => i.ValorTotal.Value), idSessao + (n + 1)),
                    ItensRetorno = d.ItensPagamentos.Select(i => new ItemRetorno
                    {
                        NumControleContribuinte = i.NumControleContribuinte,
                        ValorICMSPrincipal = i.ValorICMSPrincipal,
                        ValorICMSMora = 0,
                        ValorICMSMulta = 0,
                        ValorICMSTotal = i.ValorTotal
                    }).ToArray()
                }).ToArray()
            };
        }

        private static ConsultaDadosWebService Falha(long pCodigo, string pMensagem)
        {
            return new ConsultaDadosWebService { Retorno = new Retorno { CodigoRetorno = pCodigo, MensagemRetorno = pMensagem }, DocsRetorno = new DocumentoRetorno[0], ListaFalha = new[] { new Falha { Mensagem = pMensagem } } };
        }

        /// <summary>Barcode of 44 digits: "858", the value in cents (11 digits) and the document's own number (30 digits).</summary>
        public static string CodigoBarras(double pValor, string pNumero)
        {
            string numero = new string(pNumero.Where(char.IsDigit).ToArray()).PadLeft(30, '0');
            // No check digit is computed or placed here, whereas the 44-digit collection barcodes
            // that banks read carry one.
            return "858" + ((long)Math.Round(pValor * 100)).ToString("D11") + numero.Substring(numero.Length - 30);
        }
    }
}
