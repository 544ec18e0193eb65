namespace DrateVio.Virtual.Types.Enums
{
    /// <summary>
    /// Ambiente de emissão dos documentos eletrônicos (o valor é o tpAmb enviado)
    /// </summary>
    public enum Ambiente
    {
        Producao = 1,
        Homologacao = 2
    }
}
