using System;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.DAL
{
    /// <summary>
    /// Acesso aos lotes de documentos eletrônicos
    /// </summary>
    public class DocumentoEletronicoLote : BaseDALFactory
    {
        public DocumentoEletronicoLote(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Lote pela chave, ou null
        /// </summary>
        public Types.DocumentoEletronicoLote Select(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            Types.DocumentoEletronicoLote lote = new BLL.DocumentoEletronicoLote(AvaConection).Select(pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
            return lote.NumeroLote == 0 ? null : lote;
        }

        public void Update(Types.DocumentoEletronicoLote pLote)
        {
            new BLL.DocumentoEletronicoLote(AvaConection).Update(pLote);
        }
    }

    /// <summary>
    /// Acesso aos documentos dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Documento : BaseDALFactory
    {
        public DocumentoEletronicoLote_Documento(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Último documento de lote da EFD-Reinf (168) que leva o evento de fechamento, ou null
        /// </summary>
        public Types.DocumentoEletronicoLote_Documento SelectByReinfEvento2099(long pIdEvento)
        {
            return BLL.Linhas.Um<Types.DocumentoEletronicoLote_Documento>(AvaConection,
                "SELECT * FROM documentoeletronico_lote_documento WHERE tipodocumento = 168 AND numerosequenciadocumento = @p0 ORDER BY numerolote DESC, sequencia DESC LIMIT 1", pIdEvento);
        }
    }

    /// <summary>
    /// Sequência das ocorrências dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Ocorrencia : BaseDALFactory
    {
        public DocumentoEletronicoLote_Ocorrencia(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Próxima sequência de ocorrência do lote
        /// </summary>
        public int GeraSequencia(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(AvaConection, "SELECT COALESCE(max(sequencia), 0) + 1 AS s FROM documentoeletronico_lote_ocorrencia WHERE " + BLL.Linhas.ChaveLote,
                pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
            dr.Read();
            return Convert.ToInt32(dr["s"]);
        }
    }

    /// <summary>
    /// Sequência das ocorrências dos documentos dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Documento_Ocorrencia : BaseDALFactory
    {
        public DocumentoEletronicoLote_Documento_Ocorrencia(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Próxima sequência de ocorrência do documento do lote
        /// </summary>
        public int GeraSequencia(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote, int pSequenciaDocumento)
        {
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(AvaConection, "SELECT COALESCE(max(sequencia), 0) + 1 AS s FROM documentoeletronico_lote_documento_ocorrencia WHERE " +
                BLL.Linhas.ChaveLote + " AND sequenciadocumento = @p5", pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote, pSequenciaDocumento);
            dr.Read();
            return Convert.ToInt32(dr["s"]);
        }
    }

    /// <summary>
    /// Situação do documento por código de retorno do órgão
    /// </summary>
    public class DocumentoEletronicoRetorno : BaseDALFactory
    {
        public DocumentoEletronicoRetorno(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Mapeamento do código para o tipo de documento, ou null
        /// </summary>
        public Types.DocumentoEletronicoRetorno Select(int pTipoDocumento, int pCodigo)
        {
            return BLL.Linhas.Um<Types.DocumentoEletronicoRetorno>(AvaConection, "SELECT codigostatusdocumento FROM documentoeletronicoretorno WHERE tipodocumento = @p0 AND codigo = @p1", pTipoDocumento, pCodigo);
        }
    }
}
