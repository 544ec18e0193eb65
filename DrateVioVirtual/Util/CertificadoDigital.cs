using System;
using System.Security.Cryptography.X509Certificates;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Certificados digitais do repositório "My" do usuário e da máquina
    /// </summary>
    public static class CertificadoDigital
    {
        /// <summary>
        /// Certificado pelo número de série (sem distinção de maiúsculas e espaços); lança exceção quando não existe
        /// </summary>
        public static X509Certificate2 GetCertificado(string pSerial)
        {
            string serial = (pSerial ?? "").Replace(" ", "").ToUpperInvariant();
            foreach (StoreLocation local in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, local);
                store.Open(OpenFlags.ReadOnly);
                try
                {
                    foreach (X509Certificate2 certificado in store.Certificates)
                        if (certificado.SerialNumber.ToUpperInvariant() == serial)
                            return certificado;
                }
                finally
                {
                    store.Close();
                }
            }
            throw new Exception("Certificado digital de número de série " + pSerial + " não encontrado.");
        }
    }
}
