using System;

namespace DrateVio.Virtual.Types.Dratevioi
{
    /// <summary>
    /// Retorno dos serviços de documentos eletrônicos (GNRE, EFD-Reinf)
    /// </summary>
    public class RetornoWSDrateVio
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        public string idsessao { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
        public long numerolote { get; set; }
        public string uf { get; set; }

        public RetornoWSDrateVio() { }

        /// <summary>
        /// Falha: sucesso = false com a mensagem da exceção
        /// </summary>
        public RetornoWSDrateVio(Exception pExcecao)
        {
            sucesso = false;
            mensagem = pExcecao.Message;
        }
    }

    /// <summary>
    /// Parâmetros de emissão de GNRE por UF
    /// </summary>
    public class Gnre_Parametrizacao
    {
        public long id { get; set; }
        public string CnpjCpfCodigoCredor { get; set; }
        public string CodigoProdutoPadrao { get; set; }
        public string CodigoNaturezaSefaz { get; set; }
        public string CodigoQualificacaoNatureza { get; set; }
    }

    /// <summary>
    /// Parâmetros de GNRE por grupo, empresa, filial e unidade: histórico, conta e vencimento
    /// </summary>
    public class Gnre_Parametrizacao_Grupo_Empresa
    {
        public enum TIPO_VENCIMENTO_GNRE { DIASCORRIDOS = 1, DIASMES = 2 }

        public int? CodigoHistorico { get; set; }
        public int? Reduzido { get; set; }
        public int IdTipoVencimentoGnre { get; set; }
        public int? ValorTipoVencimentoGnre { get; set; }
    }

    /// <summary>
    /// Código de produto da SEFAZ por NCM
    /// </summary>
    public class Gnre_Parametrizacao_NCM
    {
        public string CodigoProdutoSEFAZ { get; set; }
    }

    /// <summary>
    /// Transmissão de um lote de GNRE
    /// </summary>
    public class Gnre_Transmissao
    {
        public long id { get; set; }
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public string uf { get; set; }
        public int TipoDocumento { get; set; }
        public long? NumeroLote { get; set; }
        public int Situacao { get; set; }
        public long? CodigoRetorno { get; set; }
        public string MensagemRetorno { get; set; }
        public string idsessao { get; set; }
        public DateTime DtTransmissao { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Guia (GNRE) devolvida para uma transmissão
    /// </summary>
    public class Gnre_Transmissao_Guia
    {
        public long id { get; set; }
        public long IdTransmissao { get; set; }
        public string CodigoBarras { get; set; }
        public DateTime? DTPagamento { get; set; }
        public string Mensagem { get; set; }
        public string NossoNumeroSEFAZ { get; set; }
        public int? NumeroControle { get; set; }
        public decimal? ValorMora { get; set; }
        public decimal? ValorMulta { get; set; }
        public decimal? ValorPrincipal { get; set; }
        public decimal? ValorTotal { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Mensagem de erro devolvida para uma transmissão
    /// </summary>
    public class Gnre_Transmissao_Retorno
    {
        public long id { get; set; }
        public long IdTransmissao { get; set; }
        public long CodigoMensagem { get; set; }
        public string DescricaoMensagem { get; set; }
        public DateTime DtRetorno { get; set; }
        public DateTime DtInc { get; set; }
    }

    public enum GnreTransmissaoSituacao { Enviada = 1, Erro = 2, Processada = 3, EmProcessamento = 5 }

    public enum GnreDocumentoRJTipoDocumento { ICMS = 1 }

    public enum GnreDocumentoRJTipoPagamento { Debito_Conta_Corrente = 1 }

    public enum GnreItemPagamentoRJTipoApuracao { Normal = 1 }

    public enum GnreItemPagamentoRJTipoIdContribuinte { CNPJ = 1, CPF = 2 }
}
