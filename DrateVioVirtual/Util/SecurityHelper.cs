using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Permissões de diretório: ACL no Windows; onde a ACL não existe (Mono), as permissões Unix do diretório
    /// </summary>
    public static class SecurityHelper
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, uint mode);

        /// <summary>
        /// Remove todas as permissões explícitas do diretório (no Unix, só o dono mantém acesso)
        /// </summary>
        public static void RemoveAll(string pDiretorio)
        {
            try
            {
                DirectorySecurity seguranca = Directory.GetAccessControl(pDiretorio);
                foreach (FileSystemAccessRule regra in seguranca.GetAccessRules(true, false, typeof(SecurityIdentifier)))
                    seguranca.RemoveAccessRuleAll(regra);
                Directory.SetAccessControl(pDiretorio, seguranca);
            }
            catch (PlatformNotSupportedException)
            {
                Chmod(pDiretorio, Convert.ToUInt32("700", 8));
            }
        }

        /// <summary>
        /// Concede a todos os usuários os direitos informados no diretório
        /// </summary>
        public static void SetDirectorySecurityForEveryone(string pDiretorio, FileSystemRights pDireitos)
        {
            try
            {
                DirectorySecurity seguranca = Directory.GetAccessControl(pDiretorio);
                seguranca.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), pDireitos,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                Directory.SetAccessControl(pDiretorio, seguranca);
            }
            catch (PlatformNotSupportedException)
            {
                bool escrita = (pDireitos & FileSystemRights.WriteData) == FileSystemRights.WriteData;
                Chmod(pDiretorio, Convert.ToUInt32(escrita ? "777" : "755", 8));
            }
        }

        private static void Chmod(string pDiretorio, uint pModo)
        {
            if (chmod(Path.GetFullPath(pDiretorio), pModo) != 0)
                throw new UnauthorizedAccessException("Não foi possível alterar as permissões de " + pDiretorio + " (errno " + Marshal.GetLastWin32Error() + ").");
        }
    }
}
