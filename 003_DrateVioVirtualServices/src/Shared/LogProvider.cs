using System;
using System.IO;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Services.Shared
{
    /// <summary>
    /// Log dos serviços: quando LogAtual está definido, as mensagens vão para o seu arquivo
    /// </summary>
    public class LogProvider
    {
        /// <summary>
        /// Log em uso (nulo quando nada deve ser registrado)
        /// </summary>
        public static LogProvider LogAtual { get; set; }

        private readonly string arquivo;

        public LogProvider(string pArquivo)
        {
            arquivo = pArquivo;
        }

        /// <summary>
        /// Acrescenta uma linha com data, tipo e mensagem
        /// </summary>
        public void AddMensagem(string pMensagem, TipoMensagemLog pTipo)
        {
            File.AppendAllText(arquivo, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " [" + pTipo + "] " + pMensagem + Environment.NewLine);
        }
    }
}
