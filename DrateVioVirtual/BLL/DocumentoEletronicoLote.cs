using System;
using System.Collections.Generic;
using System.Linq;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Leitura de linhas em tipos: cada propriedade do tipo vem da coluna de mesmo nome (sem distinção de maiúsculas)
    /// </summary>
    internal static class Linhas
    {
        public static List<T> Ler<T>(AvaConnection pConexao, string pSql, params object[] pParametros) where T : new()
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, pSql, pParametros);
            List<T> lista = new List<T>();
            while (dr.Read())
            {
                T item = new T();
                foreach (var p in typeof(T).GetProperties())
                {
                    object valor = dr[p.Name];
                    Type tipo = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                    if (valor != DBNull.Value)
                        p.SetValue(item, Convert.ChangeType(valor, tipo));
                }
                lista.Add(item);
            }
            return lista;
        }

        /// <summary>
        /// Primeira linha, ou um objeto vazio quando não há linhas
        /// </summary>
        public static T Primeira<T>(AvaConnection pConexao, string pSql, params object[] pParametros) where T : new()
        {
            List<T> lista = Ler<T>(pConexao, pSql, pParametros);
            return lista.Count > 0 ? lista[0] : new T();
        }

        /// <summary>
        /// Condições " AND coluna = @pN" dos pares (coluna, valor) com valor informado (nulo ou vazio = qualquer); os valores vão para pValores
        /// </summary>
        public static string Filtro(List<object> pValores, params object[] pColunasValores)
        {
            string sql = "";
            for (int i = 0; i < pColunasValores.Length; i += 2)
                if (!string.IsNullOrEmpty(Convert.ToString(pColunasValores[i + 1])))
                {
                    sql += " AND " + pColunasValores[i] + " = @p" + pValores.Count;
                    pValores.Add(pColunasValores[i + 1]);
                }
            return sql;
        }

        /// <summary>
        /// Primeira linha, ou null quando não há linhas
        /// </summary>
        public static T Um<T>(AvaConnection pConexao, string pSql, params object[] pParametros) where T : class, new()
        {
            List<T> lista = Ler<T>(pConexao, pSql, pParametros);
            return lista.Count > 0 ? lista[0] : null;
        }

        /// <summary>
        /// Insere o objeto na tabela: cada propriedade na coluna de mesmo nome
        /// </summary>
        public static void Inserir(AvaConnection pConexao, string pTabela, object pObjeto)
        {
            var propriedades = pObjeto.GetType().GetProperties();
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "INSERT INTO " + pTabela + " (" + string.Join(", ", Array.ConvertAll(propriedades, p => p.Name.ToLowerInvariant())) +
                ") VALUES (" + string.Join(", ", propriedades.Select((p, i) => "@p" + i)) + ")", Array.ConvertAll(propriedades, p => p.GetValue(pObjeto)));
        }

        /// <summary>
        /// Grava todas as propriedades do objeto na linha da tabela identificada pelas propriedades pChaves
        /// </summary>
        public static void Atualizar(AvaConnection pConexao, string pTabela, object pObjeto, params string[] pChaves)
        {
            var propriedades = pObjeto.GetType().GetProperties();
            List<string> campos = new List<string>(), chaves = new List<string>();
            for (int i = 0; i < propriedades.Length; i++)
                (pChaves.Contains(propriedades[i].Name) ? chaves : campos).Add(propriedades[i].Name.ToLowerInvariant() + " = @p" + i);
            DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao, "UPDATE " + pTabela + " SET " + string.Join(", ", campos) + " WHERE " + string.Join(" AND ", chaves),
                Array.ConvertAll(propriedades, p => p.GetValue(pObjeto)));
        }

        public const string ChaveConhecimento = "grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND diferenciadornumero = @p4 AND serie = @p5 AND numero = @p6";
        public const string ChaveLote = "grupo = @p0 AND empresa = @p1 AND uf = @p2 AND tipodocumento = @p3 AND numerolote = @p4";
    }

    /// <summary>
    /// Lotes de documentos eletrônicos
    /// </summary>
    public class DocumentoEletronicoLote : BaseBLL
    {
        public DocumentoEletronicoLote(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Lote pela chave; NumeroLote = 0 quando não existe
        /// </summary>
        public Types.DocumentoEletronicoLote Select(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            return Linhas.Primeira<Types.DocumentoEletronicoLote>(Conexao, "SELECT * FROM documentoeletronico_lote WHERE " + Linhas.ChaveLote, pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
        }

        /// <summary>
        /// Lotes de uma declaração da EFD-Reinf, pelo número
        /// </summary>
        public List<Types.DocumentoEletronicoLote> SelectByReinf(long pIdDeclaracao)
        {
            return Linhas.Ler<Types.DocumentoEletronicoLote>(Conexao, "SELECT * FROM documentoeletronico_lote WHERE idreinfdeclaracao = @p0 ORDER BY numerolote", pIdDeclaracao);
        }

        /// <summary>
        /// Grava situação, status de envio e resposta e recibo do lote
        /// </summary>
        public void Update(Types.DocumentoEletronicoLote pLote)
        {
            Linhas.Ler<Types.DocumentoEletronicoLote>(Conexao, "UPDATE documentoeletronico_lote SET situacao = @p5, codigostatusenvio = @p6, descricaostatusenvio = @p7, dtenvio = @p8, " +
                "codigostatusresposta = @p9, descricaostatusresposta = @p10, dtresposta = @p11, numeroreciboentrega = @p12 WHERE " + Linhas.ChaveLote + " RETURNING *",
                pLote.Grupo, pLote.Empresa, pLote.Uf, pLote.TipoDocumento, pLote.NumeroLote, pLote.Situacao, pLote.CodigoStatusEnvio, pLote.DescricaoStatusEnvio, pLote.DtEnvio,
                pLote.CodigoStatusResposta, pLote.DescricaoStatusResposta, pLote.DtResposta, pLote.NumeroReciboEntrega);
        }
    }

    /// <summary>
    /// Documentos dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Documento : BaseBLL
    {
        public DocumentoEletronicoLote_Documento(AvaConnection pConexao) : base(pConexao) { }

        public List<Types.DocumentoEletronicoLote_Documento> Select(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            return Linhas.Ler<Types.DocumentoEletronicoLote_Documento>(Conexao, "SELECT * FROM documentoeletronico_lote_documento WHERE " + Linhas.ChaveLote + " ORDER BY sequencia",
                pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
        }

        public List<Types.DocumentoEletronicoLote_Documento> SelectDocumentos(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            return Select(pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
        }

        /// <summary>
        /// Documento do lote que leva o evento da EFD-Reinf, ou null
        /// </summary>
        public Types.DocumentoEletronicoLote_Documento SelectByReinfEvento(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote, long pIdEvento)
        {
            return Linhas.Um<Types.DocumentoEletronicoLote_Documento>(Conexao, "SELECT * FROM documentoeletronico_lote_documento WHERE " + Linhas.ChaveLote + " AND numerosequenciadocumento = @p5",
                pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote, pIdEvento);
        }

        /// <summary>
        /// Grava situação e status de resposta do documento
        /// </summary>
        public void Update(Types.DocumentoEletronicoLote_Documento pDocumento)
        {
            Linhas.Atualizar(Conexao, "documentoeletronico_lote_documento", pDocumento, "Grupo", "Empresa", "Uf", "TipoDocumento", "NumeroLote", "Sequencia");
        }
    }

    /// <summary>
    /// Ocorrências dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Ocorrencia : BaseBLL
    {
        public DocumentoEletronicoLote_Ocorrencia(AvaConnection pConexao) : base(pConexao) { }

        public void Insert(Types.DocumentoEletronicoLote_Ocorrencia pOcorrencia)
        {
            Linhas.Inserir(Conexao, "documentoeletronico_lote_ocorrencia", pOcorrencia);
        }
    }

    /// <summary>
    /// Ocorrências dos documentos dos lotes
    /// </summary>
    public class DocumentoEletronicoLote_Documento_Ocorrencia : BaseBLL
    {
        public DocumentoEletronicoLote_Documento_Ocorrencia(AvaConnection pConexao) : base(pConexao) { }

        public void Insert(Types.DocumentoEletronicoLote_Documento_Ocorrencia pOcorrencia)
        {
            Linhas.Inserir(Conexao, "documentoeletronico_lote_documento_ocorrencia", pOcorrencia);
        }
    }

    /// <summary>
    /// Dados da software house
    /// </summary>
    public class Aboutjetclass : BaseBLL
    {
        public Aboutjetclass(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Linha pelo id, ou null
        /// </summary>
        public Types.Ixlanor.Aboutjetclass Select(int pId)
        {
            return Linhas.Um<Types.Ixlanor.Aboutjetclass>(Conexao, "SELECT * FROM aboutjetclass WHERE id = @p0", pId);
        }
    }

    /// <summary>
    /// Conhecimentos de transporte
    /// </summary>
    public class Conhecimento : BaseBLL
    {
        public Conhecimento(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Conhecimento pela chave; Numero = 0 quando não existe
        /// </summary>
        public Types.Conhecimento Select(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, long pNumero)
        {
            return Linhas.Primeira<Types.Conhecimento>(Conexao, "SELECT * FROM conhecimento WHERE " + Linhas.ChaveConhecimento,
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
        }

        /// <summary>
        /// Último conhecimento (maior número) que atende aos filtros informados (nulo = qualquer); Numero = 0 quando não há
        /// </summary>
        public Types.Conhecimento Select(int? Grupo = null, int? Empresa = null, int? Filial = null, int? Unidade = null, int? CodigoCfop = null, int? CodigoNatureza = null, int? CodigoUsuario = null, string ChaveAcessoCTe = null)
        {
            List<object> valores = new List<object>();
            string filtro = Linhas.Filtro(valores, "grupo", Grupo, "empresa", Empresa, "filial", Filial, "unidade", Unidade, "codigocfop", CodigoCfop, "codigonatureza", CodigoNatureza, "codigousuario", CodigoUsuario, "chaveacessocte", ChaveAcessoCTe);
            return Linhas.Primeira<Types.Conhecimento>(Conexao, "SELECT * FROM conhecimento WHERE true" + filtro + " ORDER BY numero DESC LIMIT 1", valores.ToArray());
        }
    }

    /// <summary>
    /// Notas fiscais dos conhecimentos
    /// </summary>
    public class Conhecimento_NotaFiscal : BaseBLL
    {
        public Conhecimento_NotaFiscal(AvaConnection pConexao) : base(pConexao) { }

        public List<Types.Conhecimento_NotaFiscal> SelectByConhecimento(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, long pNumero)
        {
            return Linhas.Ler<Types.Conhecimento_NotaFiscal>(Conexao, "SELECT * FROM conhecimento_notafiscal WHERE " + Linhas.ChaveConhecimento + " ORDER BY cnpjcpfcodigoemissor, numeronotafiscal",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
        }
    }

    /// <summary>
    /// Cadastro de pessoas
    /// </summary>
    public class Cadastro : BaseBLL
    {
        public Cadastro(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Cadastro pelo CNPJ/CPF/código; Codigo nulo quando não existe
        /// </summary>
        public Types.Cadastro Select(string pCodigo)
        {
            return Linhas.Primeira<Types.Cadastro>(Conexao, "SELECT * FROM cadastro WHERE codigo = @p0", pCodigo);
        }
    }

    /// <summary>
    /// Municípios do IBGE
    /// </summary>
    public class Cidade_IBGE : BaseBLL
    {
        public Cidade_IBGE(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Município pelo país, UF e nome (sem distinção de maiúsculas), ou null
        /// </summary>
        public Types.Cidade_IBGE Select(string pPais, string pUf, string pNome)
        {
            List<Types.Cidade_IBGE> lista = Linhas.Ler<Types.Cidade_IBGE>(Conexao, "SELECT codigoibge FROM cidade_ibge WHERE pais = @p0 AND uf = @p1 AND upper(nome) = upper(@p2)", pPais, pUf, pNome);
            return lista.Count > 0 ? lista[0] : null;
        }
    }

    /// <summary>
    /// Manifestos de carga
    /// </summary>
    public class Manifesto : BaseBLL
    {
        public Manifesto(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Último manifesto (pela emissão) que leva o conhecimento, ou null
        /// </summary>
        public Types.Manifesto SelectLastByConhecimento(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, long pNumero)
        {
            List<Types.Manifesto> lista = Linhas.Ler<Types.Manifesto>(Conexao, "SELECT m.numero FROM manifesto m JOIN manifesto_documento d USING (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero) " +
                "WHERE d.grupo = @p0 AND d.empresa = @p1 AND d.filialdocumento = @p2 AND d.unidadedocumento = @p3 AND d.diferenciadornumerodocumento = @p4 AND d.seriedocumento = @p5 " +
                "AND d.numerosequenciadocumento = @p6 ORDER BY m.dtemissao DESC LIMIT 1", pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero);
            return lista.Count > 0 ? lista[0] : null;
        }
    }
}
