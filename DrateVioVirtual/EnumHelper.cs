using System;
using System.ComponentModel;
using System.Reflection;

namespace DrateVio.Virtual
{
    /// <summary>
    /// Conversões de enumerações: do valor numérico ao membro e do membro ao texto de [Description]
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// Membro de T com o valor informado; valor sem membro lança ArgumentException
        /// </summary>
        public static T EnumValueOf<T>(int pValor) where T : struct
        {
            if (!Enum.IsDefined(typeof(T), pValor))
                throw new ArgumentException(String.Format("Valor {0} inválido para {1}.", pValor, typeof(T).Name));
            return (T)Enum.ToObject(typeof(T), pValor);
        }

        /// <summary>
        /// Como EnumValueOf&lt;T&gt;(int), chamado a partir de um membro qualquer
        /// </summary>
        public static T EnumValueOf<T>(this Enum pEnum, int pValor) where T : struct
        {
            return EnumValueOf<T>(pValor);
        }

        /// <summary>
        /// Texto do atributo [Description] do membro, ou o nome dele
        /// </summary>
        public static string DescriptionOf(this Enum pEnum)
        {
            FieldInfo campo = pEnum.GetType().GetField(pEnum.ToString());
            DescriptionAttribute descricao = campo == null ? null : campo.GetCustomAttribute<DescriptionAttribute>();
            return descricao == null ? pEnum.ToString() : descricao.Description;
        }
    }
}
