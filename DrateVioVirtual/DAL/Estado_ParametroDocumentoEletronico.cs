/*
 * Looks up the production and homologation web-service URLs stored for one combination of country,
 * state, document type and service type. It returns them in a
 * Types.Estado_ParametroDocumentoEletronico, or null when no row matches.
 */
using System;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.DAL
{
    /// <summary>
    /// Parâmetros de documento eletrônico por estado
    /// </summary>
    public class Estado_ParametroDocumentoEletronico : BaseDALFactory
    {
        public Estado_ParametroDocumentoEletronico(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Parâmetros do país, estado, tipo de documento e tipo de serviço; null se não houver
        /// </summary>
        public Types.Estado_ParametroDocumentoEletronico Select(string pPais, string pUf, int pTipoDocumento, int pTipoServico)
        {
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(AvaConection,
                "SELECT urlwebservicedocumentoeletronicoproducao AS producao, urlwebservicedocumentoeletronicohomologacao AS homologacao " +
                "FROM estado_parametrodocumentoeletronico WHERE pais = @p0 AND uf = @p1 AND tipodocumento = @p2 AND tiposervico = @p3",
                pPais, pUf, pTipoDocumento, pTipoServico);
            // Read moves to the first row and returns false when the query found nothing, so the
            // caller gets null rather than an object with empty URLs.
            if (!dr.Read())
                return null;
            // Convert.ToString turns a DBNull column value into an empty string, so a row with a
            // NULL URL still yields a non-null property.
            return new Types.Estado_ParametroDocumentoEletronico
            {
                URLWebServiceDocumentoEletronicoProducao = Convert.ToString(dr["producao"]),
                URLWebServiceDocumentoEletronicoHomologacao = Convert.ToString(dr["homologacao"])
            };
        }
    }
}
