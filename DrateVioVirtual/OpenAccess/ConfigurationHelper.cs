using System.Configuration;

namespace DrateVio.Virtual.OpenAccess
{
    public static class ConfigurationHelper
    {
        /// <summary>
        /// Abre um Web.config para leitura e gravação
        /// </summary>
        public static Configuration OpenWebConfigFile(string pArquivo)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = pArquivo }, ConfigurationUserLevel.None);
        }
    }
}
