using System;

namespace DrateVio.Virtual.Types
{
    /// <summary>
    /// Lote de documentos eletrônicos enviado a um órgão (GNRE, EFD-Reinf); NumeroLote = 0 quando não encontrado
    /// </summary>
    public class DocumentoEletronicoLote
    {
        public enum DOCUMENTOELETRONICO_LOTE_STATUS_ENUM { IMPRESSO = 4 }

        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public string Uf { get; set; }
        public int TipoDocumento { get; set; }
        public long NumeroLote { get; set; }
        public int Situacao { get; set; }
        public int? CodigoStatusEnvio { get; set; }
        public string DescricaoStatusEnvio { get; set; }
        public DateTime? DtEnvio { get; set; }
        public int? CodigoStatusResposta { get; set; }
        public string DescricaoStatusResposta { get; set; }
        public DateTime? DtResposta { get; set; }
        public long? NumeroReciboEntrega { get; set; }
        public long Usuario { get; set; }
    }

    /// <summary>
    /// Situação do lote de documentos eletrônicos
    /// </summary>
    public enum DocumentoEletronicoLoteSituacao { Processando_Aguardando_Resposta = 2, Processado = 3, Erro = 5 }

    /// <summary>
    /// Documento (conhecimento; na EFD-Reinf, o evento) de um lote; Situacao 2 = com erro, 3 = sucesso
    /// </summary>
    public class DocumentoEletronicoLote_Documento
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public string Uf { get; set; }
        public int TipoDocumento { get; set; }
        public long NumeroLote { get; set; }
        public int Sequencia { get; set; }
        public int Situacao { get; set; }
        public int? CodigoStatusResposta { get; set; }
        public string DescricaoStatusResposta { get; set; }
        public int? FilialDocumento { get; set; }
        public int? UnidadeDocumento { get; set; }
        public int? DiferenciadorNumeroDocumento { get; set; }
        public int? SerieDocumento { get; set; }
        public long? NumeroSequenciaDocumento { get; set; }
        public string CnpjCpfCodigoEmissorDocumento { get; set; }
    }

    /// <summary>
    /// Ocorrência devolvida pelo órgão para um lote
    /// </summary>
    public class DocumentoEletronicoLote_Ocorrencia
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public string Uf { get; set; }
        public int TipoDocumento { get; set; }
        public long NumeroLote { get; set; }
        public int Sequencia { get; set; }
        public string CodigoRetorno { get; set; }
        public string DescricaoRetorno { get; set; }
        public string InformacoesAdicionais { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Ocorrência devolvida pelo órgão para um documento do lote
    /// </summary>
    public class DocumentoEletronicoLote_Documento_Ocorrencia : DocumentoEletronicoLote_Ocorrencia
    {
        public int SequenciaDocumento { get; set; }
    }

    /// <summary>
    /// Situação do documento para um código de retorno do órgão
    /// </summary>
    public class DocumentoEletronicoRetorno
    {
        public int? CodigoStatusDocumento { get; set; }
    }

    /// <summary>
    /// Conhecimento de transporte (CT-e); Numero = 0 quando não encontrado
    /// </summary>
    public class Conhecimento
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public int DiferenciadorNumero { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
        public DateTime? DtEmissao { get; set; }
        public int? CodigoUsuario { get; set; }
        public string Remetente { get; set; }
        public string Destinatario { get; set; }
        public string ChaveAcessoCTe { get; set; }
        public decimal? ValorICMSOutraUF { get; set; }
        public string UfColeta { get; set; }
        public string PaisColeta { get; set; }
    }

    /// <summary>
    /// Nota fiscal transportada pelo conhecimento
    /// </summary>
    public class Conhecimento_NotaFiscal
    {
        public string CnpjCpfCodigoEmissor { get; set; }
        public int NumeroNotaFiscal { get; set; }
        public string SerieNotaFiscal { get; set; }
        public DateTime? DtEmissao { get; set; }
        public int EmissaoEletronica { get; set; }
    }

    /// <summary>
    /// Forma de emissão da nota fiscal
    /// </summary>
    public enum NFeEmissaoEletronica { NFe = 1 }

    /// <summary>
    /// Cadastro de pessoa (CNPJ/CPF); Codigo em branco quando não encontrado
    /// </summary>
    public class Cadastro
    {
        public string Codigo { get; set; }
        public string RazaoSocial { get; set; }
        public string NomeFantasia { get; set; }
        public string Email { get; set; }
        public string Endereco { get; set; }
        public string Complemento { get; set; }
        public string Cidade { get; set; }
        public string Uf { get; set; }
        public int? Cep { get; set; }
        public string InscricaoEstadual { get; set; }
    }

    /// <summary>
    /// Município com seu código IBGE (7 dígitos)
    /// </summary>
    public class Cidade_IBGE
    {
        public int? CodigoIBGE { get; set; }
    }

    /// <summary>
    /// Manifesto de carga
    /// </summary>
    public class Manifesto
    {
        public long Numero { get; set; }
    }
}
