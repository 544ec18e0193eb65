using System;
using System.Globalization;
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
    
        /// <summary>
        /// Data enviada pelo aplicativo (dd/MM/yyyy, com hora opcional, ou yyyy-MM-dd HH:mm:ss); null quando o texto não é data
        /// </summary>
        public static DateTime? LerDataApp(string pData)
        {
            DateTime data;
            return DateTime.TryParseExact(pData, new[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "yyyy-MM-dd HH:mm:ss" },
                CultureInfo.InvariantCulture, DateTimeStyles.None, out data) ? data : (DateTime?)null;
        }
    }
}
