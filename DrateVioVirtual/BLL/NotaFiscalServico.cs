using System;
using System.Collections.Generic;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Notas fiscais de serviço (RPS)
    /// </summary>
    public class NotaFiscalServico : BaseBLL
    {
        private readonly List<string> colunas = new List<string>();

        /// <summary>
        /// Usa a conexão "default" da configuração
        /// </summary>
        public NotaFiscalServico() { }

        public NotaFiscalServico(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Restringe o próximo Select às chaves e às colunas adicionadas
        /// </summary>
        public NotaFiscalServico AddColumn(Types.Enums.Columns.NotaFiscalServico pColuna)
        {
            colunas.Add(pColuna.ToString().ToLower());
            return this;
        }

        public Types.NotaFiscalServico Select(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero)
        {
            List<Types.NotaFiscalServico> lista = Buscar("grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND serie = @p5 AND numero = @p6",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
            return lista.Count > 0 ? lista[0] : new Types.NotaFiscalServico();
        }

        /// <summary>
        /// Busca pela chave do RPS: unidade (2), diferenciador (2), série (3) e número (10) em dígitos; a unidade vem da chave
        /// </summary>
        public Types.NotaFiscalServico Select(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pChaveRPS)
        {
            if (pChaveRPS == null || pChaveRPS.Length != 17)
                return new Types.NotaFiscalServico();
            return Select(pGrupo, pEmpresa, pFilial, int.Parse(pChaveRPS.Substring(0, 2)), int.Parse(pChaveRPS.Substring(2, 2)),
                int.Parse(pChaveRPS.Substring(4, 3)), int.Parse(pChaveRPS.Substring(7)));
        }

        /// <summary>
        /// Notas eletrônicas enviadas que aguardam o processamento da prefeitura
        /// </summary>
        public IEnumerable<Types.NotaFiscalServico> BuscaDocumentosAguardandoProcessamento(int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            return Buscar("grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND emissaoeletronica = 1 AND situacaonfse = 1 AND NOT cancelado ORDER BY serie, numero",
                pGrupo, pEmpresa, pFilial, pUnidade);
        }

        /// <summary>
        /// Cancela a nota com o motivo e o usuário; com pErroNFSe a NFS-e fica também com erro (situação 2), guardando o motivo,
        /// o número do RPS e o código da situação devolvidos. pEnvio diz se a rejeição veio do envio (true) ou da consulta (false).
        /// </summary>
        public void Cancelar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, int pNumero, int pCodigoUsuario, string pMotivo,
            bool pErroNFSe = false, string pNumeroRPS = null, string pNumeroNFSe = null, string pProtocoloEnvio = null, string pProtocolo = null, string pCodVerificacao = null,
            string pCodSituacao = null, string pDescSituacao = null, bool pEnvio = false)
        {
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "UPDATE notafiscalservico SET cancelado = true, motivocancelamento = @p7, usuariocancelamento = @p8, dtcancelamento = now()" +
                (pErroNFSe ? ", situacaonfse = 2, descsituacao = @p7, numerorps = COALESCE(@p9, numerorps), codsituacao = @p10 " : " ") + Chave,
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pMotivo, pCodigoUsuario, pNumeroRPS, pCodSituacao);
        }

        /// <summary>
        /// Condição das sete chaves da nota (@p0 a @p6)
        /// </summary>
        internal const string Chave = "WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND serie = @p5 AND numero = @p6";

        private List<Types.NotaFiscalServico> Buscar(string pFiltro, params object[] pParametros)
        {
            string selecao = colunas.Count == 0 ? "*" : "grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, " + string.Join(", ", colunas);
            colunas.Clear();
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao, "SELECT " + selecao + " FROM notafiscalservico WHERE " + pFiltro, pParametros);
            List<Types.NotaFiscalServico> lista = new List<Types.NotaFiscalServico>();
            while (dr.Read())
                lista.Add(new Types.NotaFiscalServico
                {
                    Grupo = Convert.ToInt32(dr["grupo"]),
                    Empresa = Convert.ToInt32(dr["empresa"]),
                    Filial = Convert.ToInt32(dr["filial"]),
                    Unidade = Convert.ToInt32(dr["unidade"]),
                    DiferenciadorNumero = Convert.ToInt32(dr["diferenciadornumero"]),
                    Serie = Convert.ToInt32(dr["serie"]),
                    Numero = Convert.ToInt32(dr["numero"]),
                    SituacaoNFSe = Convert.ToInt32(Campo(dr, "situacaonfse") ?? 0),
                    EmissaoEletronica = Convert.ToInt32(Campo(dr, "emissaoeletronica") ?? 0),
                    AmbienteEmissaoNFSe = Convert.ToInt32(Campo(dr, "ambienteemissaonfse") ?? 0),
                    NumeroNFSe = Campo(dr, "numeronfse") as string
                });
            return lista;
        }

        /// <summary>
        /// Valor da coluna; null quando ela ficou fora da projeção ou é NULL
        /// </summary>
        internal static object Campo(PgSqlDataReader pLeitor, string pColuna)
        {
            try
            {
                object valor = pLeitor[pColuna];
                return valor == DBNull.Value ? null : valor;
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
        }
    }
}
