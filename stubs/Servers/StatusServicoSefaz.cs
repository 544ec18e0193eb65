// Stand-in for the tax authorities' (SEFAZ) status services of NF-e (NFeStatusServico4) and CT-e (CTeStatusServicoV4):
// the common part of NFeStatusServico.asmx and CTeStatusServico.asmx.
using System;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml;

namespace DrateVio.Stubs.Servers
{
    /// <summary>
    /// Answers a consStatServ request (version 4.00) as an authority does. The endpoint's own state and environment come
    /// from its URL (?cUF=35&amp;tpAmb=2; no cUF = a contingency service for any state). Every request is appended to
    /// dratevio-statusservico.log in the temp folder.
    /// </summary>
    public static class StatusServicoSefaz
    {
        private static readonly int[] Estados = { 11, 12, 13, 14, 15, 16, 17, 21, 22, 23, 24, 25, 26, 27, 28, 29, 31, 32, 33, 35, 41, 42, 43, 50, 51, 52, 53 };

        public static XmlNode Responder(XmlNode pPedido, string pRaizPedido, string pNamespace)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "dratevio-statusservico.log"),
                DateTime.Now.ToString("s") + " " + HttpContext.Current.Request.Url + " " + (pPedido == null ? "" : pPedido.OuterXml) + Environment.NewLine);
            XmlNode pedido = pPedido == null ? null : pPedido.LocalName == pRaizPedido ? pPedido : pPedido.SelectSingleNode("*[local-name()='" + pRaizPedido + "']");
            string tpAmb = Campo(pedido, "tpAmb"), cUF = Campo(pedido, "cUF");
            string cUFServico = HttpContext.Current.Request.QueryString["cUF"], tpAmbServico = HttpContext.Current.Request.QueryString["tpAmb"];
            int uf;
            string cStat, xMotivo;
            if (pedido == null || pedido.NamespaceURI != pNamespace || ((XmlElement)pedido).GetAttribute("versao") != "4.00" || Campo(pedido, "xServ") != "STATUS"
                || (tpAmb != "1" && tpAmb != "2") || !int.TryParse(cUF, out uf) || !Estados.Contains(uf))
            {
                cStat = "215"; xMotivo = "Rejeição: Falha no schema XML";
            }
            else if (!String.IsNullOrEmpty(tpAmbServico) && tpAmbServico != tpAmb)
            {
                cStat = "252"; xMotivo = "Rejeição: Ambiente informado diverge do Ambiente de recebimento";
            }
            else if (!String.IsNullOrEmpty(cUFServico) && cUFServico != cUF)
            {
                cStat = "226"; xMotivo = "Rejeição: Código da UF do Emitente diverge da UF autorizadora";
            }
            else
            {
                // A request that passes these checks always gets 107 here; the stub never gives
                // the paralysed-service answers 108 or 109 that a real authority can send.
                cStat = "107"; xMotivo = "Serviço em Operação";
            }
            XmlDocument resposta = new XmlDocument();
            XmlElement ret = resposta.CreateElement("retC" + pRaizPedido.Substring(1), pNamespace);
            resposta.AppendChild(ret);
            ret.SetAttribute("versao", "4.00");
            // tMed is the average response time in seconds in a real authority's answer, but it is
            // always 1 here. verAplic is a fixed text rather than the authority's application
            // version.
            foreach (string[] campo in new[] { new[] { "tpAmb", tpAmb }, new[] { "verAplic", "DRATEVIO-STUB" }, new[] { "cStat", cStat },
                new[] { "xMotivo", xMotivo }, new[] { "cUF", cUF }, new[] { "dhRecbto", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") }, new[] { "tMed", "1" } })
                ret.AppendChild(resposta.CreateElement(campo[0], pNamespace)).InnerText = campo[1];
            return ret;
        }

        private static string Campo(XmlNode pPedido, string pNome)
        {
            XmlNode no = pPedido == null ? null : pPedido.SelectSingleNode("*[local-name()='" + pNome + "']");
            return no == null ? null : no.InnerText;
        }
    }
}
