// Stand-in for the federal revenue's EFD-Reinf v1 lot reception (RecepcaoLoteReinf.svc, ReceberLoteEventos), which can't be
// had here. It checks each event's signature (XMLDSig with the certificate in KeyInfo), its required fields, the money
// format (9999,99) and whether its period is closed; it keeps each accepted event in a file under the temp folder
// (dratevio-reinf) and answers per event with a receipt (for R-2099, the closing protocol) or the occurrences that refuse it.
// R-2099 closes the period, R-2098 reopens it, R-9000 (and a rectification) removes the kept event of the given receipt.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Text.RegularExpressions;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using Envio = DrateVio.Virtual.Services.EFDReinf.EnvioLoteEventos;
using Lote = DrateVio.Virtual.Services.EFDReinf.RetornoLoteEventos;
using Evento = DrateVio.Virtual.Services.EFDReinf.RetornoTotalizadorEvento;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://sped.fazenda.gov.br/")]
    public class RecepcaoLoteReinf : WebService
    {
        public static readonly string Pasta = Path.Combine(Path.GetTempPath(), "dratevio-reinf");

        /// <summary>Required fields per event, besides tpAmb, procEmi, verProc, tpInsc and nrInsc.</summary>
        private static readonly Dictionary<string, string> Obrigatorios = new Dictionary<string, string>
        {
            { "evtInfoContri", "iniValid" }, { "evtServTom", "perApur nrInscEstab cnpjPrestador vlrTotalBruto numDocto dtEmissaoNF" },
            { "evtServPrest", "perApur nrInscEstabPrest nrInscTomador vlrTotalBruto numDocto dtEmissaoNF" }, { "evtCPRB", "perApur nrInscEstab codAtivEcon" },
            { "evtReabreEvPer", "perApur" }, { "evtFechaEvPer", "perApur nmResp cpfResp" }, { "evtExclusao", "tpEvento nrRecEvt perApur" }
        };

        [WebMethod]
        [SoapDocumentMethod("http://sped.fazenda.gov.br/RecepcaoLoteReinf/ReceberLoteEventos")]
        public XmlNode ReceberLoteEventos(XmlNode loteEventos)
        {
            XmlNode envio = loteEventos?.SelectSingleNode("descendant-or-self::*[local-name()='Reinf']");
            var eventos = envio == null ? null : GnrePortal.Ler<Envio.Reinf>(envio).loteEventos?.evento;
            var ret = new Lote.Reinf { retornoLoteEventos = new Lote.ReinfRetornoLoteEventos { status = new Lote.TStatus { cdStatus = "0", descRetorno = "Lote processado." } } };
            if (eventos == null || eventos.Length == 0 || eventos.Length > 100 || eventos.Any(e => e.Any == null))
            {
                ret.retornoLoteEventos.status = new Lote.TStatus { cdStatus = "1", descRetorno = "Lote recusado.", dadosRegistroOcorrenciaLote = new[] {
                    new Lote.TRegistroOcorrenciasOcorrencias { tipo = "1", codigo = "MS0001", localizacaoErroAviso = "loteEventos", descricao = "O lote deve ter de 1 a 100 eventos." } } };
                return GnrePortal.Xml(ret);
            }
            Directory.CreateDirectory(Pasta);
            ret.retornoLoteEventos.retornoEventos = new Lote.ReinfRetornoLoteEventosRetornoEventos
            {
                evento = eventos.Select(e => new Lote.TArquivoReinf { Any = (XmlElement)GnrePortal.Xml(Processa(e.Any)) }).ToArray()
            };
            return GnrePortal.Xml(ret);
        }

        /// <summary>Checks one signed event; keeps it and gives its receipt, or gives the occurrences that refuse it.</summary>
        private static Evento.Reinf Processa(XmlElement pEvento)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(pEvento.OuterXml);
            XmlElement evt = doc.DocumentElement.ChildNodes.OfType<XmlElement>().First();
            string id = evt.GetAttribute("id"), tipo = evt.LocalName, nrInsc = Valor(evt, "nrInsc"), perApur = Valor(evt, "perApur") ?? "0000-00";
            var erros = new List<Evento.TRegistroOcorrencias>();
            Action<string, string, string> erro = (c, l, d) => erros.Add(new Evento.TRegistroOcorrencias { tpOcorr = "1", codResp = c, localErroAviso = l, dscResp = d });

            var assinatura = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Signature");
            var signed = new SignedXml(doc);
            if (assinatura != null)
                signed.LoadXml(assinatura);
            // Only the signature and its reference to the event id are checked here. The real
            // service also requires an ICP-Brasil certificate and validates every event against
            // its XSD, where this stub checks only the listed fields.
            if (assinatura == null || !signed.CheckSignature() || ((Reference)signed.SignedInfo.References[0]).Uri != "#" + id)
                erro("MS1030", "Signature", "Assinatura inválida ou ausente.");
            string obrigatorios;
            Obrigatorios.TryGetValue(tipo, out obrigatorios);
            foreach (string campo in ("tpAmb procEmi verProc tpInsc nrInsc " + obrigatorios).Split(' ').Where(c => c != "" && string.IsNullOrWhiteSpace(Valor(evt, c))))
                erro("MS1010", campo, "Campo obrigatório não informado: " + campo + ".");
            if (nrInsc != null && !Regex.IsMatch(nrInsc, @"^\d{8}$"))
                erro("MS1010", "nrInsc", "A raiz do CNPJ do contribuinte deve ter 8 dígitos.");
            foreach (XmlElement v in evt.SelectNodes(".//*[starts-with(local-name(), 'vlr')]").OfType<XmlElement>().Where(v => !Regex.IsMatch(v.InnerText, @"^\d{1,14},\d{2}$")))
                erro("MS1020", v.LocalName, "Valor fora do formato 9999,99: " + v.InnerText + ".");
            bool fechado = File.Exists(Arquivo(nrInsc + "_" + perApur + ".fechado"));
            if (fechado && tipo != "evtReabreEvPer" && tipo != "evtInfoContri")
                erro("MS1005", "perApur", "Período de apuração " + perApur + " fechado.");
            if (!fechado && tipo == "evtReabreEvPer")
                erro("MS1006", "perApur", "Período de apuração " + perApur + " não está fechado.");
            string anterior = Valor(evt, "nrRecEvt") ?? Valor(evt, "nrRecibo");
            string[] guardado = anterior == null ? new string[0] : Directory.GetFiles(Pasta, nrInsc + "_*_" + anterior + ".xml");
            if (anterior != null && guardado.Length == 0)
                erro("MS1050", tipo == "evtExclusao" ? "nrRecEvt" : "nrRecibo", "Recibo " + anterior + " não encontrado.");

            var ret = new Evento.Reinf { evtTotal = new Evento.ReinfEvtTotal {
                ideRecRetorno = new Evento.ReinfEvtTotalIdeRecRetorno { ideStatus = new Evento.TStatus { cdRetorno = "1", descRetorno = "Evento recusado.", regOcorrs = erros.ToArray() } },
                infoRecEv = new Evento.ReinfEvtTotalInfoRecEv { idEv = id } } };
            if (erros.Count > 0)
                return ret;

            string recibo = Directory.GetFiles(Pasta).Length + 1 + "-" + Regex.Replace(tipo, "[a-z]", "") + "-" + DateTime.UtcNow.Ticks;
            foreach (string f in guardado)
                File.Delete(f);
            if (tipo == "evtFechaEvPer")
            {
                File.WriteAllText(Arquivo(nrInsc + "_" + perApur + ".fechado"), recibo);
                File.WriteAllText(Arquivo("protocolo_" + recibo), nrInsc + "_" + perApur);
            }
            if (tipo == "evtReabreEvPer")
                File.Delete(Arquivo(nrInsc + "_" + perApur + ".fechado"));
            if (tipo != "evtExclusao")
                File.WriteAllText(Arquivo(nrInsc + "_" + perApur + "_" + recibo + ".xml"), pEvento.OuterXml);
            ret.evtTotal.ideRecRetorno.ideStatus = new Evento.TStatus { cdRetorno = "0", descRetorno = "Sucesso." };
            ret.evtTotal.infoRecEv.nrProtEntr = recibo;
            ret.evtTotal.infoTotal = new Evento.ReinfEvtTotalInfoTotal { nrRecArqBase = recibo };
            return ret;
        }

        /// <summary>Text of the first element of that local name under pEvento, or null.</summary>
        public static string Valor(XmlNode pEvento, string pNome)
        {
            return pEvento.SelectSingleNode(".//*[local-name()='" + pNome + "']")?.InnerText;
        }

        public static string Arquivo(string pNome)
        {
            return Path.Combine(Pasta, pNome);
        }
    }
}
