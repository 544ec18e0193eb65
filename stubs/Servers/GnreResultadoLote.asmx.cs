// Stand-in for the national GNRE portal's GnreResultadoLote (www.gnre.pe.gov.br), which can't be had here.
// consultar reads the lot kept under the receipt: 400 during its first second, then 402 with the fixed-width result
// (GnrePortal.Resultado); an unknown receipt is 404.
using System;
using System.IO;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.Services.WS.GNRE.PE.CONSULTA;
using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")]
    public class GnreResultadoLote : WebService
    {
        public Virtual.Services.WS.GNRE.PE.CONSULTA.gnreCabecMsg gnreCabecMsgValue;

        [WebMethod]
        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreResultadoLote/consultar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")]
        public XmlNode consultar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreResultadoLote")] XmlNode gnreDadosMsg)
        {
            GnrePortal.Cabecalho(gnreCabecMsgValue?.versaoDados);
            TConsLote_GNRE consulta = GnrePortal.Ler<TConsLote_GNRE>(gnreDadosMsg);
            string caminho = Path.Combine(GnrePortal.Pasta, (consulta.numeroRecibo ?? "").Replace("/", "") + ".xml");
            var ret = new TResultLote_GNRE { situacaoProcess = new TSituacao { codigo = "404", descricao = "Recibo " + consulta.numeroRecibo + " não encontrado" }, resultado = "" };
            if (File.Exists(caminho) && DateTime.Now - File.GetLastWriteTime(caminho) < TimeSpan.FromSeconds(1))
                ret.situacaoProcess = new TSituacao { codigo = "400", descricao = "Lote recebido, aguardando processamento" };
            else if (File.Exists(caminho))
            {
                var documento = new XmlDocument();
                documento.LoadXml(File.ReadAllText(caminho));
                ret.situacaoProcess = new TSituacao { codigo = "402", descricao = "Lote processado" };
                ret.resultado = GnrePortal.Resultado(consulta.numeroRecibo, GnrePortal.Ler<TLote_GNRE>(documento.DocumentElement));
            }
            return GnrePortal.Xml(ret);
        }
    }
}
