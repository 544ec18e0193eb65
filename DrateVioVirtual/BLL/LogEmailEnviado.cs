using System.Collections.Generic;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Log dos e-mails enviados
    /// </summary>
    public class LogEmailEnviado : BaseBLL
    {
        public LogEmailEnviado(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Registro pela sequência; Sequencia = 0 quando não existe
        /// </summary>
        public Types.LogEmailEnviado Select(int pSequencia)
        {
            return Linhas.Primeira<Types.LogEmailEnviado>(Conexao, "SELECT sequencia, tipodocumento, identificadordocumento FROM logemailenviado WHERE sequencia = @p0", pSequencia);
        }

        /// <summary>
        /// Exclui os anexos do registro
        /// </summary>
        public void DeleteAnexos(int pSequencia)
        {
            DAL.Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(Conexao, "DELETE FROM logemailenviado_anexo WHERE sequencia = @p0", pSequencia);
        }
    }

    /// <summary>
    /// Anexos dos e-mails
    /// </summary>
    public class LogEmailEnviado_Anexo : BaseBLL
    {
        public LogEmailEnviado_Anexo() { }

        /// <summary>
        /// Grava o anexo do registro pAnexo.Sequencia
        /// </summary>
        public void Insert(Types.LogEmailEnviado_Anexo pAnexo)
        {
            DAL.Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(Conexao, "INSERT INTO logemailenviado_anexo (sequencia, nomearquivo, conteudoarquivo) VALUES (@p0, @p1, @p2)",
                pAnexo.Sequencia, pAnexo.NomeArquivo, pAnexo.ConteudoArquivo);
        }
    }

    /// <summary>
    /// Notas fiscais de saída
    /// </summary>
    public class NotaFiscalSaida : BaseBLL
    {
        public NotaFiscalSaida(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Última nota (maior número) que atende aos filtros informados (nulo ou vazio = qualquer); Numero = 0 quando não há
        /// </summary>
        public Types.NotaFiscalSaida Select(int? Grupo = null, int? Empresa = null, int? Filial = null, int? Unidade = null, string NomeDestinatario = null, int? CodigoCfop = null, int? CodigoNatureza = null, int? CodigoUsuario = null, string ChaveAcessoNFe = null)
        {
            List<object> valores = new List<object>();
            string filtro = Linhas.Filtro(valores, "grupo", Grupo, "empresa", Empresa, "filial", Filial, "unidade", Unidade, "nomedestinatario", NomeDestinatario, "codigocfop", CodigoCfop, "codigonatureza", CodigoNatureza, "codigousuario", CodigoUsuario, "chaveacessonfe", ChaveAcessoNFe);
            return Linhas.Primeira<Types.NotaFiscalSaida>(Conexao, "SELECT * FROM notafiscalsaida WHERE true" + filtro + " ORDER BY numero DESC LIMIT 1", valores.ToArray());
        }
    }

    /// <summary>
    /// Parâmetros das unidades
    /// </summary>
    public class Unidade_Parametro : BaseBLL
    {
        public Unidade_Parametro() { }

        /// <summary>
        /// Parâmetros da unidade para o tipo de documento; vazio quando não há
        /// </summary>
        public Types.Unidade_Parametro Select(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pTipoDocumento)
        {
            return Linhas.Primeira<Types.Unidade_Parametro>(Conexao, "SELECT nomeformulariodocumentoeletronico FROM unidade_parametro WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND tipodocumento = @p4",
                pGrupo, pEmpresa, pFilial, pUnidade, pTipoDocumento);
        }
    }
}
