/*
 * Exposes the OpenAccess Krypto class under the Util namespace, adding nothing.
 */
namespace DrateVio.Virtual.Util
{
    public class Krypto : DrateVio.Virtual.OpenAccess.Krypto
    {
    }
}
