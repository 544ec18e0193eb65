using System.ComponentModel;

namespace DrateVio.Virtual.Types.Enums
{
    /// <summary>
    /// Tipos de documento do ERP; NF-e e CT-e levam o número do modelo fiscal (55 e 57)
    /// </summary>
    public enum TipoDocumento
    {
        [Description("Nenhum")]
        None = 0,
        [Description("Nota Fiscal de Serviço")]
        NotaFiscalServico = 1,
        [Description("NFS-e")]
        NFSe = 2,
        [Description("NF-e")]
        NotaFiscal = 55,
        [Description("CT-e")]
        Conhecimento = 57
    }
}
