using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaColetaEntrega
{
    /// <summary>
    /// Tipo de ocorrência do cadastro de ocorrências (tabela ocorrencia)
    /// </summary>
    public class Ocorrencia
    {
        public int codigo { get; set; }
        public string descricao { get; set; }
    }

    public class RetornoRetornarCadastroOcorrencia
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        public List<Ocorrencia> ocorrencias { get; set; }
    }
}
