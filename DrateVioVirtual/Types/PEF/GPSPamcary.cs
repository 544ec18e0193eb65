using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Types.PEF.GPSPamcary
{
    /// <summary>
    /// Requisição ao WSTransacional da Pamcard: o contexto (operação) e os campos chave/valor
    /// </summary>
    [XmlType("requestTO", Namespace = "")]
    public class RequisicaoPamcard
    {
        [XmlElement("context")]
        public string Contexto { get; set; }

        [XmlElement("fields")]
        public List<CampoPamcard> Campos { get; set; }

        public RequisicaoPamcard()
        {
            Campos = new List<CampoPamcard>();
        }

        /// <summary>
        /// Acrescenta um campo (valores nulos ou vazios ficam de fora)
        /// </summary>
        public void Adicionar(string pChave, object pValor)
        {
            string valor = Convert.ToString(pValor, System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(valor))
                Campos.Add(new CampoPamcard { key = pChave, value = valor });
        }
    }

    [XmlType("fieldTO", Namespace = "")]
    public class CampoPamcard
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    [XmlType("responseTO", Namespace = "")]
    public class RespostaPamcard
    {
        [XmlElement("fields")]
        public List<CampoPamcard> Campos { get; set; }
    }

    /// <summary>
    /// Retorno da Pamcard já interpretado, com os XMLs de envio e de retorno
    /// </summary>
    public class RetornoPamcard
    {
        public string ArquivoEnvio { get; set; }
        public string ArquivoRetorno { get; set; }
        /// <summary>
        /// Descrições das mensagens, cada uma seguida de CRLF
        /// </summary>
        public string MensagemCompleta { get; set; }
        public List<MensagemRetorno> Mensagens { get; set; }
        public string StatusViagemConsultada { get; set; }
        public string StatusParcelaConsultada { get; set; }
        public string NumeroCIOT { get; set; }
        public string IdViagemAdministradora { get; set; }
        public DateTime? DataPagamentoParcela { get; set; }
        public string PedagioValor { get; set; }
        public string AnttNome { get; set; }
        public string AnttRntrcSituacao { get; set; }
        public string AnttRntrcValidade { get; set; }
        public string AnttRntrcTipo { get; set; }
        public string AnttRntrcEquiparadoTac { get; set; }
        public string FavorecidoNome { get; set; }
        public string FavorecidoDocumentoNumero { get; set; }
        public string TagRetorno { get; set; }
        public string RotaID { get; set; }
    }

    /// <summary>
    /// Configuração da Pamcard da empresa
    /// </summary>
    public class ConfiguracaoPamcard
    {
        public string Url { get; set; }
        public string Certificado { get; set; }
        public string SenhaCertificado { get; set; }
        public int Versao { get; set; }
        public string CnpjContratante { get; set; }
        public string PastaXml { get; set; }
    }
}

namespace DrateVio.Virtual.Types.PEF.GPSPamcary.Enums
{
    /// <summary>
    /// Contextos (operações) do WSTransacional; o nome é o enviado à Pamcard
    /// </summary>
    public enum Context
    {
        InsertFreightContract, UpdateFreightContract, UpdateValuesFreightContract, FindFreightContract, CloseFreightContract,
        CancelTrip, InsertTrip, UpdateTrip, FindTrip, UpdateParcelStatus, FindParcelStatus, PayParcel, UpdateTollStatus,
        Router, FindRNTRC, FindTag, InsertTag, InsertRoute
    }
}
