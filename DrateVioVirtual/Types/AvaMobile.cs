using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaMobile
{
    /// <summary>
    /// Veículo sugerido ao motorista: o último que ele usou
    /// </summary>
    public class retornoSugerirVeiculo
    {
        public bool encontrado { get; set; }
        public string placa { get; set; }
        public string modelo { get; set; }
    }
}

namespace DrateVio.Virtual.Types.AvaMobile.AvaMobile
{
    public class RetornoVersaoWS
    {
        public string versaows { get; set; }
    }

    /// <summary>
    /// Imagem enviada pelo aplicativo (conteúdo em Base64)
    /// </summary>
    public class Imagem
    {
        public string nomearquivo { get; set; }
        public string extensao { get; set; }
        public string conteudo { get; set; }
    }

    /// <summary>
    /// Retorno com o código do registro gravado (arquivo ou dispositivo)
    /// </summary>
    public class RetornoCodigo : AvaChat.RetornoPadrao
    {
        public int codigo { get; set; }
    }
}

namespace DrateVio.Virtual.Types.AvaMobile.OrdemCompra
{
    public class Ordem
    {
        public int grupo { get; set; }
        public int empresa { get; set; }
        public int numero { get; set; }
        public string dataEmissao { get; set; }
        public string fornecedor { get; set; }
        public string veiculo { get; set; }
        public string descricao { get; set; }
        public decimal valor { get; set; }
    }

    public class RetornoOrdens : AvaChat.RetornoPadrao
    {
        public List<Ordem> ordens { get; set; }
    }
}
