using System;
using System.Collections.Generic;
using System.Linq;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.BLL.Dratevioi
{
    /// <summary>
    /// Parâmetros de GNRE por UF
    /// </summary>
    public class Gnre_Parametrizacao : BaseBLL
    {
        public Gnre_Parametrizacao(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Parâmetro da UF e país (BRA quando o país não vem), ou null
        /// </summary>
        public Types.Dratevioi.Gnre_Parametrizacao SelectByUF(string pUf, string pPais)
        {
            return Linhas.Ler<Types.Dratevioi.Gnre_Parametrizacao>(Conexao, "SELECT * FROM gnre_parametrizacao WHERE uf = @p0 AND pais = COALESCE(@p1, 'BRA') ORDER BY id LIMIT 1", pUf, pPais).FirstOrDefault();
        }
    }

    /// <summary>
    /// Parâmetros de GNRE da empresa (histórico, conta, vencimento)
    /// </summary>
    public class Gnre_Parametrizacao_Grupo_Empresa : BaseBLL
    {
        public Gnre_Parametrizacao_Grupo_Empresa(AvaConnection pConexao) : base(pConexao) { }

        public Types.Dratevioi.Gnre_Parametrizacao_Grupo_Empresa SelectByIdParametrizacaoGrupoEmpresa(long pIdParametrizacao, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            return Linhas.Ler<Types.Dratevioi.Gnre_Parametrizacao_Grupo_Empresa>(Conexao, "SELECT * FROM gnre_parametrizacao_grupo_empresa WHERE idparametrizacao = @p0 AND grupo = @p1 AND empresa = @p2 AND filial = @p3 AND unidade = @p4",
                pIdParametrizacao, pGrupo, pEmpresa, pFilial, pUnidade).FirstOrDefault();
        }
    }

    /// <summary>
    /// Códigos de produto da SEFAZ por NCM
    /// </summary>
    public class Gnre_Parametrizacao_NCM : BaseBLL
    {
        public Gnre_Parametrizacao_NCM(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Código do NCM da carga do conhecimento, no parâmetro da UF
        /// </summary>
        public IEnumerable<Types.Dratevioi.Gnre_Parametrizacao_NCM> SelectByConhecimento(long pIdParametrizacao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie, long pNumero)
        {
            return Linhas.Ler<Types.Dratevioi.Gnre_Parametrizacao_NCM>(Conexao, "SELECT n.codigoprodutosefaz FROM gnre_parametrizacao_ncm n JOIN conhecimento c ON c.ncm = n.ncm " +
                "WHERE n.idparametrizacao = @p7 AND c.grupo = @p0 AND c.empresa = @p1 AND c.filial = @p2 AND c.unidade = @p3 AND c.diferenciadornumero = @p4 AND c.serie = @p5 AND c.numero = @p6",
                pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, pNumero, pIdParametrizacao);
        }
    }

    /// <summary>
    /// Resultado da geração do financeiro da GNRE
    /// </summary>
    public class RetornoGeraFinanceiro
    {
        public bool Erro { get; set; }
        public string Mensagem { get; set; }
    }

    /// <summary>
    /// Tabelas da GNRE cuja chave id vem da sequência da tabela de mesmo nome da classe
    /// </summary>
    public abstract class Gnre_Sequenciada : BaseBLL
    {
        protected Gnre_Sequenciada(AvaConnection pConexao) : base(pConexao) { }

        public long GeraSequencia()
        {
            return Linhas.Ler<Sequencia>(Conexao, "SELECT nextval(pg_get_serial_sequence(@p0, 'id')) AS valor", GetType().Name.ToLowerInvariant())[0].Valor;
        }
    }

    /// <summary>
    /// Transmissões de lotes de GNRE
    /// </summary>
    public class Gnre_Transmissao : Gnre_Sequenciada
    {
        public Gnre_Transmissao(AvaConnection pConexao) : base(pConexao) { }

        public List<Types.Dratevioi.Gnre_Transmissao> SelectByLote(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            return Linhas.Ler<Types.Dratevioi.Gnre_Transmissao>(Conexao, "SELECT * FROM gnre_transmissao WHERE " + Linhas.ChaveLote + " ORDER BY id", pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
        }

        public void Insert(Types.Dratevioi.Gnre_Transmissao t, long pUsuario, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            Linhas.Ler<Sequencia>(Conexao, "INSERT INTO gnre_transmissao (id, grupo, empresa, filial, unidade, uf, tipodocumento, numerolote, situacao, codigoretorno, mensagemretorno, idsessao, dttransmissao, usuario, dtinc) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14) RETURNING id AS valor",
                t.id, pGrupo, pEmpresa, pFilial, pUnidade, t.uf, t.TipoDocumento, t.NumeroLote, t.Situacao, t.CodigoRetorno, t.MensagemRetorno, t.idsessao, t.DtTransmissao, pUsuario, t.DtInc);
        }

        /// <summary>
        /// Grava a situação da transmissão
        /// </summary>
        public void Update(Types.Dratevioi.Gnre_Transmissao t)
        {
            Linhas.Ler<Sequencia>(Conexao, "UPDATE gnre_transmissao SET situacao = @p1 WHERE id = @p0 RETURNING id AS valor", t.id, t.Situacao);
        }

        /// <summary>
        /// Gera o título a pagar de cada guia da transmissão, ao credor da UF (fnc_dratevioi_gnre_gerafinanceiro)
        /// </summary>
        public RetornoGeraFinanceiro GeraFinanceiro(long pIdTransmissao, long pUsuario, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            return Linhas.Ler<RetornoGeraFinanceiro>(Conexao, "SELECT * FROM fnc_dratevioi_gnre_gerafinanceiro(@p0, @p1, @p2, @p3, @p4, @p5)", pIdTransmissao, pUsuario, pGrupo, pEmpresa, pFilial, pUnidade)[0];
        }
    }

    /// <summary>
    /// Guias das transmissões
    /// </summary>
    public class Gnre_Transmissao_Guia : Gnre_Sequenciada
    {
        public Gnre_Transmissao_Guia(AvaConnection pConexao) : base(pConexao) { }

        public void Insert(Types.Dratevioi.Gnre_Transmissao_Guia g, long pUsuario, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            Linhas.Ler<Sequencia>(Conexao, "INSERT INTO gnre_transmissao_guia (id, idtransmissao, codigobarras, dtpagamento, mensagem, nossonumerosefaz, numerocontrole, valormora, valormulta, valorprincipal, valortotal, usuario, dtinc) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12) RETURNING id AS valor",
                g.id, g.IdTransmissao, g.CodigoBarras, g.DTPagamento, g.Mensagem, g.NossoNumeroSEFAZ, g.NumeroControle, g.ValorMora, g.ValorMulta, g.ValorPrincipal, g.ValorTotal, pUsuario, g.DtInc);
        }
    }

    /// <summary>
    /// Mensagens de erro das transmissões
    /// </summary>
    public class Gnre_Transmissao_Retorno : Gnre_Sequenciada
    {
        public Gnre_Transmissao_Retorno(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Grava a mensagem; sem id (0), toma o próximo da sequência, e sem data de inclusão, a atual
        /// </summary>
        public void Insert(Types.Dratevioi.Gnre_Transmissao_Retorno r, long pUsuario, int pGrupo, int pEmpresa, int pFilial, int pUnidade)
        {
            Linhas.Ler<Sequencia>(Conexao, "INSERT INTO gnre_transmissao_retorno (id, idtransmissao, codigomensagem, descricaomensagem, dtretorno, usuario, dtinc) " +
                "VALUES (COALESCE(@p0, nextval('gnre_transmissao_retorno_id_seq')), @p1, @p2, @p3, @p4, @p5, COALESCE(@p6, now())) RETURNING id AS valor",
                r.id == 0 ? (object)null : r.id, r.IdTransmissao, r.CodigoMensagem, r.DescricaoMensagem, r.DtRetorno, pUsuario, r.DtInc == DateTime.MinValue ? (object)null : r.DtInc);
        }
    }

    /// <summary>
    /// Valor de uma sequência ou de um RETURNING
    /// </summary>
    internal class Sequencia
    {
        public long Valor { get; set; }
    }
}
