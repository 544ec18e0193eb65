namespace DrateVio.Virtual.Types
{
    /// <summary>
    /// E-mail enviado de um documento eletrônico, à espera dos anexos; Sequencia = 0 quando não encontrado
    /// </summary>
    public class LogEmailEnviado
    {
        public int Sequencia { get; set; }
        public int? TipoDocumento { get; set; }
        public string IdentificadorDocumento { get; set; }
    }

    /// <summary>
    /// Anexo de e-mail (XML ou PDF do documento)
    /// </summary>
    public class LogEmailEnviado_Anexo
    {
        public long Sequencia { get; set; }
        public string NomeArquivo { get; set; }
        public byte[] ConteudoArquivo { get; set; }
    }

    /// <summary>
    /// Nota fiscal de saída (NF-e); Numero = 0 quando não encontrada
    /// </summary>
    public class NotaFiscalSaida
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public int DiferenciadorNumero { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
        public string CnpjCpfCodigoEmissor { get; set; }
        public int? CodigoUsuario { get; set; }
        public string ChaveAcessoNFe { get; set; }
    }

    /// <summary>
    /// Parâmetros da unidade por tipo de documento: formulário (RPT) do DACTE/DANFE, relativo a DrateVio.CaminhoSistema
    /// </summary>
    public class Unidade_Parametro
    {
        public string NomeFormularioDocumentoEletronico { get; set; }
    }
}
