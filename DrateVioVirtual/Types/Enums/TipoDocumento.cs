namespace DrateVio.Virtual.Types.Enums
{
    /// <summary>
    /// Tipos de documento fiscal
    /// </summary>
    public enum TipoDocumento
    {
        NotaFiscalServico,
        NFSe
    }
}
