namespace DrateVio.Virtual.OpenAccess
{
    /// <summary>
    /// Base dos objetos de serviço (GNRE, EFD-Reinf, PEF)
    /// </summary>
    public abstract class BaseObject
    {
    }
}
