using System;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Services.DrateVioVirtual2.CTe
{
    /// <summary>
    /// XML guardado dos CT-e
    /// </summary>
    public class ArquivoXml : BLL.BaseBLL
    {
        public ArquivoXml(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// XML do CT-e pela chave de acesso
        /// </summary>
        public string ExportXml(string pIdentificador)
        {
            return NFe.ArquivoXml.Ler(Conexao, "conhecimento", "chaveacessocte", pIdentificador);
        }
    }
}

namespace DrateVio.Virtual.Services.DrateVioVirtual2.NFe
{
    /// <summary>
    /// XML guardado das NF-e
    /// </summary>
    public class ArquivoXml : BLL.BaseBLL
    {
        public ArquivoXml(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// XML da NF-e pela chave de acesso
        /// </summary>
        public string ExportXml(string pIdentificador)
        {
            return Ler(Conexao, "notafiscalsaida", "chaveacessonfe", pIdentificador);
        }

        internal static string Ler(AvaConnection pConexao, string pTabela, string pColunaChave, string pIdentificador)
        {
            Devart.Data.PostgreSql.PgSqlDataReader dr = DAL.Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(pConexao,
                "SELECT xml FROM " + pTabela + " WHERE " + pColunaChave + " = @p0 AND xml IS NOT NULL", pIdentificador);
            if (!dr.Read())
                throw new Exception(String.Format("XML do documento \"{0}\" não encontrado.", pIdentificador));
            return (string)dr["xml"];
        }
    }
}
