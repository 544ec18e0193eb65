// Stand-in for the federal revenue's EFD-Reinf v1 queries (ConsultasReinf.svc, ConsultaInformacoesConsolidadas), which
// can't be had here. Given the closing protocol that RecepcaoLoteReinf gave an R-2099, it answers the contributor's totals
// (R-5011) of that closed period, summed from the events it kept: R-2010 per provider (RTom, revenue code 116201),
// R-2020 per taker (RPrest), R-2060 (RCPRB, revenue code 299101); an unknown protocol or contributor is refused.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using Totais = DrateVio.Virtual.Services.EFDReinf.RetornoTotalizadorContribuinte;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://sped.fazenda.gov.br/")]
    public class ConsultasReinf : WebService
    {
        private static readonly CultureInfo Br = new CultureInfo("pt-BR");

        [WebMethod]
        [SoapDocumentMethod("http://sped.fazenda.gov.br/ConsultasReinf/ConsultaInformacoesConsolidadas")]
        public XmlNode ConsultaInformacoesConsolidadas(byte tipoInscricaoContribuinte, string numeroInscricaoContribuinte, string numeroProtocoloFechamento)
        {
            string protocolo = RecepcaoLoteReinf.Arquivo("protocolo_" + Path.GetFileName(numeroProtocoloFechamento ?? ""));
            string periodo = File.Exists(protocolo) ? File.ReadAllText(protocolo) : "";
            var ret = new Totais.Reinf { evtTotalContrib = new Totais.ReinfEvtTotalContrib { ideRecRetorno = new Totais.ReinfEvtTotalContribIdeRecRetorno {
                ideStatus = new Totais.TStatus { cdRetorno = "0", descRetorno = "Sucesso." } }, infoTotalContrib = new Totais.ReinfEvtTotalContribInfoTotalContrib() } };
            // Only inscription type 1 is accepted here, though EFD-Reinf also has type 2 for
            // contributors identified by CPF. This stub refuses type 2 as if the protocol were
            // unknown.
            if (tipoInscricaoContribuinte != 1 || !periodo.StartsWith(numeroInscricaoContribuinte + "_"))
            {
                ret.evtTotalContrib.ideRecRetorno.ideStatus = new Totais.TStatus { cdRetorno = "1", descRetorno = "Consulta recusada.", regOcorrs = new[] {
                    new Totais.TRegistroOcorrencias { tpOcorr = "1", codResp = "MS1050", localErroAviso = "numeroProtocoloFechamento", dscResp = "Protocolo de fechamento não encontrado para o contribuinte." } } };
                return GnrePortal.Xml(ret);
            }
            var eventos = Directory.GetFiles(RecepcaoLoteReinf.Pasta, periodo + "_*.xml").Select(f => { var d = new XmlDocument(); d.Load(f); return d.DocumentElement; }).ToList();
            Func<string, XmlElement[]> tipo = t => eventos.Where(e => e.FirstChild.LocalName == t).ToArray();
            // Only the R-2010, R-2020 and R-2060 totals are built here. The R-5011 layout also
            // carries totals from other events, such as R-2030 and R-2050, which this stub never
            // fills.
            var total = ret.evtTotalContrib.infoTotalContrib;
            total.RTom = tipo("evtServTom").GroupBy(e => V(e, "cnpjPrestador")).Select(g => new Totais.ReinfEvtTotalContribInfoTotalContribRTom
            {
                cnpjPrestador = g.Key, vlrTotalBaseRet = Soma(g, "vlrTotalBaseRet"),
                infoCRTom = new[] { new Totais.ReinfEvtTotalContribInfoTotalContribRTomInfoCRTom { CRTom = "116201", VlrCRTom = Soma(g, "vlrTotalRetPrinc"), VlrCRTomSusp = "0,00" } }
            }).ToArray();
            total.RPrest = tipo("evtServPrest").GroupBy(e => V(e, "tpInscTomador") + "_" + V(e, "nrInscTomador")).Select(g => new Totais.ReinfEvtTotalContribInfoTotalContribRPrest
            {
                tpInscTomador = byte.Parse(g.Key.Split('_')[0]), nrInscTomador = g.Key.Split('_')[1], vlrTotalBaseRet = Soma(g, "vlrTotalBaseRet"), vlrTotalRetPrinc = Soma(g, "vlrTotalRetPrinc"),
                vlrTotalRetAdic = Soma(g, "vlrTotalRetAdic"), vlrTotalNRetPrinc = Soma(g, "vlrTotalNRetPrinc"), vlrTotalNRetAdic = Soma(g, "vlrTotalNRetAdic")
            }).ToArray();
            var cprb = tipo("evtCPRB");
            if (cprb.Length > 0)
                total.RCPRB = new[] { new Totais.ReinfEvtTotalContribInfoTotalContribRCPRB { CRCPRB = "299101", vlrCRCPRB = Soma(cprb, "vlrCPApurTotal"), vlrCRCPRBSusp = Soma(cprb, "vlrCPRBSuspTotal") } };
            return GnrePortal.Xml(ret);
        }

        private static string V(XmlElement pEvento, string pNome)
        {
            return RecepcaoLoteReinf.Valor(pEvento, pNome);
        }

        private static string Soma(System.Collections.Generic.IEnumerable<XmlElement> pEventos, string pNome)
        {
            return pEventos.Sum(e => decimal.Parse(V(e, pNome) ?? "0", Br)).ToString("0.00", Br);
        }
    }
}
