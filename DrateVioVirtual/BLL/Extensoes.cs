using System.Linq;

namespace DrateVio.Virtual.BLL
{
    public static class Extensoes
    {
        /// <summary>
        /// Verdadeiro quando o valor está entre os informados
        /// </summary>
        public static bool In<T>(this T pValor, params T[] pValores)
        {
            return pValores.Contains(pValor);
        }
    }
}
