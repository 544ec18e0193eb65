using System.Collections.Generic;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Types.NFSe
{
    /// <summary>
    /// Resultado de uma solicitação ou consulta de NFS-e
    /// </summary>
    public class RetornoNFSe
    {
        public RetornoNFSe() { }

        public RetornoNFSe(string pMensagem, Enums.SituacaoProcessamento pSituacaoProcessamento)
        {
            Mensagem = pMensagem;
            SituacaoProcessamento = pSituacaoProcessamento;
        }

        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public int DiferenciadorNumero { get; set; }
        public int Serie { get; set; }
        public int NumeroSequencia { get; set; }
        public Types.Enums.TipoDocumento TipoDocumento { get; set; }
        public string Mensagem { get; set; }
        public string CaminhoDANFSe { get; set; }
        public string ChaveAcessoNFSe { get; set; }
        public string ChaveRPS { get; set; }
        public Enums.SituacaoProcessamento SituacaoProcessamento { get; set; }
        public Enums.SituacaoArquivo SituacaoNFSe { get; set; }
    }

    /// <summary>
    /// Documentos devolvidos pela consulta da integradora
    /// </summary>
    [XmlRoot("RetornoMigrate")]
    public class RetornoMigrate
    {
        [XmlElement("Documento")]
        public List<Documento> Documento { get; set; }
    }

    /// <summary>
    /// Documento da consulta: situação, XML e PDF (Base64)
    /// </summary>
    public class Documento
    {
        public string DocNumero { get; set; }
        public string DocSitCodigo { get; set; }
        public string DocSitDescricao { get; set; }
        public string DocProtocolo { get; set; }
        public string DocPDF { get; set; }
        public string DocXML { get; set; }
        [XmlElement("DocChaAcesso")]
        public string DocChaAccesso { get; set; }
        public DadosNFSe NFSe { get; set; }
    }

    /// <summary>
    /// Número e código de verificação da NFS-e
    /// </summary>
    public class DadosNFSe
    {
        public string NFSeNumero { get; set; }
        public string NFSeCodVerificacao { get; set; }
    }

    /// <summary>
    /// Documentos devolvidos pela emissão ou pelo cancelamento
    /// </summary>
    [XmlRoot("RetornoMigrate")]
    public class RetornoMigrateEnvio
    {
        [XmlElement("Documento")]
        public List<DocumentoEnvio> Documento { get; set; }
    }

    public class DocumentoEnvio
    {
        public string DocNumero { get; set; }
        public string DocProtocolo { get; set; }
        public SituacaoEnvio Situacao { get; set; }
        public DadosNFSe NFSe { get; set; }
    }

    public class SituacaoEnvio
    {
        public string SitCodigo { get; set; }
        public string SitDescricao { get; set; }
    }
}

namespace DrateVio.Virtual.Types.NFSe.Enums
{
    /// <summary>
    /// Integradoras de NFS-e
    /// </summary>
    public enum Integradora
    {
        Jinfonet = 1,
        Migrate = 2
    }

    /// <summary>
    /// Situação do processamento; o valor padrão (não informado) é Falha
    /// </summary>
    public enum SituacaoProcessamento
    {
        Falha = 0,
        Erro,
        Normal,
        Sucesso,
        Aprovado,
        NaoEnviado
    }

    /// <summary>
    /// Situação da NFS-e informada no retorno
    /// </summary>
    public enum SituacaoArquivo
    {
        Aguardando,
        Autorizado,
        Cancelado,
        Estampado,
        Erro
    }

    /// <summary>
    /// Tipo do arquivo gravado em notafiscalservico_arquivonfse
    /// </summary>
    public enum TipoArquivoNFSe
    {
        Solicitacao = 1,
        Cancelamento = 2,
        Reimpressao = 3
    }
}
