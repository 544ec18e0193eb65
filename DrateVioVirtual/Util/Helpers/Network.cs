using System.Net;

namespace DrateVio.Virtual.Util.Helpers
{
    /// <summary>
    /// Rede dos clientes de serviços web
    /// </summary>
    public static class Network
    {
        /// <summary>
        /// Proxy do endereço configurado (ex.: http://proxy:3128); sem endereço, conexão direta
        /// </summary>
        public static IWebProxy CreateWebProxy(string pProxy)
        {
            return string.IsNullOrWhiteSpace(pProxy) ? new WebProxy() : new WebProxy(pProxy);
        }
    }
}
