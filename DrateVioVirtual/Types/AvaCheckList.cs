namespace DrateVio.Virtual.Types.AvaMobile.AvaCheckList
{
    /// <summary>
    /// Questionários do veículo (AvaOrdemCompra também o usa como retorno de erro)
    /// </summary>
    public class RetornoBuscaQuestionarioVeiculo
    {
        public bool sucesso { get; set; }
    }
}
