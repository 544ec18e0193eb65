using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Gravação e leitura de XML
    /// </summary>
    public static class Xml
    {
        /// <summary>
        /// Objeto do tipo T lido do texto XML
        /// </summary>
        public static T Deserialize<T>(string pXml)
        {
            using (StringReader leitor = new StringReader(pXml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        /// <summary>
        /// Grava o conteúdo no caminho (UTF-8); com pCriarDiretorio a pasta é criada quando falta
        /// </summary>
        public static void SaveAtFileSystem(string pConteudo, string pCaminho, bool pCriarDiretorio)
        {
            if (pCriarDiretorio)
                Directory.CreateDirectory(Path.GetDirectoryName(pCaminho));
            File.WriteAllText(pCaminho, pConteudo, new UTF8Encoding(false));
        }
    }

    /// <summary>
    /// Leitura de arquivos
    /// </summary>
    public static class FileHelper
    {
        /// <summary>
        /// Conteúdo do arquivo como texto (Latin-1, byte a byte); null quando não há conteúdo
        /// </summary>
        public static string ReadTextFile(byte[] pConteudo)
        {
            return pConteudo == null ? null : Encoding.GetEncoding("ISO-8859-1").GetString(pConteudo);
        }
    }

    /// <summary>
    /// Extensões de texto
    /// </summary>
    public static class StringExtensoes
    {
        /// <summary>
        /// Completa o texto à esquerda com o caractere até o tamanho total
        /// </summary>
        public static string LPad(this string pTexto, int pTamanho, char pCaractere)
        {
            return pTexto.PadLeft(pTamanho, pCaractere);
        }
    }
}

// Namespaces que os arquivos de NFS-e importam sem usar nenhum tipo deles
namespace DrateVio.Virtual.Util.TaskThread { }
namespace DrateVio.Virtual.BLL.PafEcf.Utilitarios { }
namespace DrateVio.Virtual.Helpers { }
