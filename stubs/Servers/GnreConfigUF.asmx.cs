// Stand-in for the national GNRE portal's GnreConfigUF (www.gnre.pe.gov.br), which can't be had here.
// consultar answers a state's rules for revenue 100030 from the portal's state table (GnrePortal): 450 with the
// required fields and additional fields, 451 for a state the portal does not serve, 452 for another revenue.
using System.Linq;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;
using DrateVio.Virtual.Services.WS.GNRE.PE.CONFIGUF;
using DrateVio.Virtual.Services.WS.GNRE.PE.ENVIO;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")]
    public class GnreConfigUF : WebService
    {
        public Virtual.Services.WS.GNRE.PE.CONFIGUF.gnreCabecMsg gnreCabecMsgValue;

        [WebMethod]
        [SoapHeader("gnreCabecMsgValue")]
        [SoapDocumentMethod("http://www.gnre.pe.gov.br/webservice/GnreConfigUF/consultar", ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("gnreRespostaMsg", Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")]
        public XmlNode consultar([XmlElement(Namespace = "http://www.gnre.pe.gov.br/webservice/GnreConfigUF")] XmlNode gnreDadosMsg)
        {
            GnrePortal.Cabecalho(gnreCabecMsgValue?.versaoDados);
            TConsultaConfigUf consulta = GnrePortal.Ler<TConsultaConfigUf>(gnreDadosMsg);
            string uf = consulta.uf.ToString();
            int[] campos = GnrePortal.Campos(uf);
            if (campos == null || consulta.receita?.Value != "100030")
                return GnrePortal.Xml(new TConfigUf { situacaoConsulta = new TSituacao { codigo = campos == null ? "451" : "452", descricao = campos == null ? "UF não atendida" : "Receita não atendida" } });
            return GnrePortal.Xml(new TConfigUf
            {
                situacaoConsulta = new TSituacao { codigo = "450", descricao = "Consulta da configuração da UF realizada com sucesso" },
                exigeUfFavorecida = Sim(true),
                exigeReceita = Sim(true),
                receitas = new[]
                {
                    new TConfigUfReceita
                    {
                        // Only this revenue is configured here, while the real portal answers the
                        // configuration of each revenue a state accepts.
                        codigo = "100030",
                        exigeContribuinteEmitente = TSimNao.S,
                        exigeDetalhamentoReceita = Sim(false),
                        exigeProduto = Sim(GnrePortal.ExigemProduto.Contains(uf)),
                        exigeDocumentoOrigem = Sim(true),
                        exigeContribuinteDestinatario = GnrePortal.ExigemDestinatario.Contains(uf) ? TSimNao.S : TSimNao.N,
                        exigeDataVencimento = Sim(true),
                        exigeDataPagamento = Sim(true),
                        exigeCamposAdicionais = Sim(campos.Length > 0),
                        camposAdicionais = campos.Select(c => new TConfigUfReceitaCampoAdicional
                        {
                            obrigatorio = TSimNao.S,
                            codigo = new TConfigUfReceitaCampoAdicionalCodigo { Value = c },
                            tipo = new TConfigUfReceitaCampoAdicionalTipo { Value = TTipoCampoExtra.T }
                        }).ToArray()
                    }
                }
            });
        }

        private static TConfigUfExige Sim(bool pSim)
        {
            return new TConfigUfExige { Value = pSim ? TSimNao.S : TSimNao.N };
        }
    }
}
