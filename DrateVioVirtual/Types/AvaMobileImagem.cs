namespace DrateVio.Virtual.Types.AvaMobile.AvaMobile
{
    /// <summary>
    /// Imagem enviada pelo aplicativo (conteúdo em base64)
    /// </summary>
    public class Imagem
    {
        public string nomeArquivo { get; set; }
        public string extensao { get; set; }
        public string conteudo { get; set; }
    }
}
