namespace DrateVio.Virtual.Types
{
    /// <summary>
    /// Endereços do serviço de um documento eletrônico no estado (ou serviço de contingência)
    /// </summary>
    public class Estado_ParametroDocumentoEletronico
    {
        public string URLWebServiceDocumentoEletronicoProducao { get; set; }
        public string URLWebServiceDocumentoEletronicoHomologacao { get; set; }
    }
}
