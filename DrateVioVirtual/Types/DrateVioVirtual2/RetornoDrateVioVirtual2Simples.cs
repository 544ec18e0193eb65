using System;

namespace DrateVio.Virtual.Types.DrateVioVirtual2
{
    /// <summary>
    /// Retorno simples dos serviços: sucesso e texto de retorno
    /// </summary>
    public class RetornoDrateVioVirtual2Simples
    {
        public bool Sucesso { get; set; }
        public string DescricaoRetorno { get; set; }

        /// <summary>
        /// Texto de retorno com a mensagem e a causa da exceção mais interna
        /// </summary>
        public void SetMensagem(string pMensagem, Exception pEx)
        {
            Exception causa = pEx;
            while (causa.InnerException != null)
                causa = causa.InnerException;
            DescricaoRetorno = pMensagem + " " + causa.Message;
        }
    }
}
