namespace DrateVio.Virtual.Types
{
    /// <summary>
    /// Nota fiscal de serviço (RPS) e a situação da sua NFS-e
    /// </summary>
    public class NotaFiscalServico
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public int DiferenciadorNumero { get; set; }
        public int Serie { get; set; }
        public int Numero { get; set; }
        /// <summary>
        /// 1 aguardando processamento, 2 erro, 3 autorizada, 4 cancelada, 5 não enviada
        /// </summary>
        public int SituacaoNFSe { get; set; }
        /// <summary>
        /// 1 = eletrônica
        /// </summary>
        public int EmissaoEletronica { get; set; }
        /// <summary>
        /// 1 produção, 2 homologação
        /// </summary>
        public int AmbienteEmissaoNFSe { get; set; }
        public string NumeroNFSe { get; set; }
    }

    /// <summary>
    /// Série de documentos
    /// </summary>
    public class Serie
    {
        public string Sigla { get; set; }
    }

    /// <summary>
    /// Lote de exportação EDI; ChildLog guarda as inconsistências encontradas ao gerar o arquivo
    /// </summary>
    public class LoteExportacaoEdi
    {
        public System.Collections.Generic.List<string> ChildLog { get; set; } = new System.Collections.Generic.List<string>();
    }
}
