using System;
using System.IO;

namespace DrateVio.Virtual.OpenAccess
{
    /// <summary>
    /// Base dos objetos de serviço (GPSPamcary, EFDReinf, Gnre)
    /// </summary>
    public abstract class BaseObject
    {
    }

    /// <summary>
    /// Tipo da mensagem gravada no log
    /// </summary>
    public enum TipoMensagemLog
    {
        Informacao,
        Erro,
        CarregaXML
    }

    public static class AvaConnectionLog
    {
        /// <summary>
        /// Acrescenta a mensagem, com data e tipo, ao arquivo de log DrateVio.Virtual.log da pasta temporária
        /// </summary>
        public static void WriteLineLog(this AvaConnection pConexao, string pMensagem, TipoMensagemLog pTipo)
        {
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "DrateVio.Virtual.log"),
                DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " [" + pTipo + "] " + pMensagem + Environment.NewLine);
        }
    }
}
