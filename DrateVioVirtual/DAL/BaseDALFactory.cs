using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.DAL
{
    /// <summary>
    /// Base das classes de acesso a dados
    /// </summary>
    public abstract class BaseDALFactory
    {
        protected AvaConnection AvaConection { get; private set; }

        protected BaseDALFactory(AvaConnection pConexao)
        {
            AvaConection = pConexao;
        }
    }
}
