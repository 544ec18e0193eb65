namespace DrateVio.Virtual.Types.Enums.Columns
{
    /// <summary>
    /// Colunas da série que AddColumn pode projetar
    /// </summary>
    public enum Serie
    {
        Serie_PK,
        Sigla
    }

    /// <summary>
    /// Colunas da nota fiscal de serviço que AddColumn pode projetar
    /// </summary>
    public enum NotaFiscalServico
    {
        Numero,
        NumeroNFSe,
        AmbienteEmissaoNFSe
    }
}
