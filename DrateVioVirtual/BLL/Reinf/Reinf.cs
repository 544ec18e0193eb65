/*
 * Reads and writes EFD-Reinf declarations, their events and the detail rows under each event, all
 * through the Linhas helpers on the inherited connection. A declaration is reached from its
 * electronic-document lot. Events are found by id, by type or by the identifier that was sent.
 * Detail tables are then read by event id. Notes are followed down to their service types, and
 * economic activities down to their adjustments. Reinf_Detalhe and Reinf_Sumario are generic
 * bases: subclasses only supply a table, either explicitly or through their class name.
 */
using System.Collections.Generic;
using DrateVio.Virtual.OpenAccess;
using Tipos = DrateVio.Virtual.Types.Ixlanor;

namespace DrateVio.Virtual.BLL.Reinf
{
    /// <summary>
    /// Declarações da EFD-Reinf
    /// </summary>
    public class Reinf_Declaracao : BaseBLL
    {
        /// <summary>
        /// Uses the connection given by the caller, kept by BaseBLL as Conexao.
        /// </summary>
        public Reinf_Declaracao(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Declaração à qual o lote pertence, ou null
        /// </summary>
        public Tipos.Reinf_Declaracao SelectByLote(int pGrupo, int pEmpresa, string pUf, int pTipoDocumento, long pNumeroLote)
        {
            // Linhas.ChaveLote supplies the lot-key condition of the subquery, and the five
            // arguments are its parameters. If the lot has no declaration id, nothing matches and
            // null is returned. If the subquery returns more than one row, PostgreSQL raises an
            // error.
            return Linhas.Um<Tipos.Reinf_Declaracao>(Conexao, "SELECT * FROM reinf_declaracao WHERE idreinfdeclaracao = (SELECT idreinfdeclaracao FROM documentoeletronico_lote WHERE " + Linhas.ChaveLote + ")",
                pGrupo, pEmpresa, pUf, pTipoDocumento, pNumeroLote);
        }
    }

    /// <summary>
    /// Eventos das declarações
    /// </summary>
    public class Reinf_Declaracao_Evento : BaseBLL
    {
        public Reinf_Declaracao_Evento(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Evento pelo id, ou null
        /// </summary>
        public Tipos.Reinf_Declaracao_Evento Select(long pIdEvento)
        {
            // Looks up by the table's own primary key, so at most one row comes back.
            return Linhas.Um<Tipos.Reinf_Declaracao_Evento>(Conexao, "SELECT * FROM reinf_declaracao_evento WHERE idreinfdeclaracaoevento = @p0", pIdEvento);
        }

        /// <summary>
        /// Último evento do tipo ("R-2099") na declaração, ou null
        /// </summary>
        public Tipos.Reinf_Declaracao_Evento SelectByTipoEvento(long pIdDeclaracao, string pTipoEvento)
        {
            // When several events of the same type exist, the one with the largest id is returned.
            return Linhas.Um<Tipos.Reinf_Declaracao_Evento>(Conexao, "SELECT * FROM reinf_declaracao_evento WHERE idreinfdeclaracao = @p0 AND tipoevento = @p1 ORDER BY idreinfdeclaracaoevento DESC LIMIT 1",
                pIdDeclaracao, pTipoEvento);
        }

        /// <summary>
        /// Evento da declaração pelo identificador enviado (atributo id do evento), ou null
        /// </summary>
        public Tipos.Reinf_Declaracao_Evento SelectByIdEvento(long pIdDeclaracao, string pIdEvento)
        {
            // Matches the identifier stored with the event, not the numeric primary key.
            return Linhas.Um<Tipos.Reinf_Declaracao_Evento>(Conexao, "SELECT * FROM reinf_declaracao_evento WHERE idreinfdeclaracao = @p0 AND idevento = @p1", pIdDeclaracao, pIdEvento);
        }

        public void Update(Tipos.Reinf_Declaracao_Evento pEvento)
        {
            // The row is located by its idReinfDeclaracaoEvento column.
            Linhas.Atualizar(Conexao, "reinf_declaracao_evento", pEvento, "idReinfDeclaracaoEvento");
        }
    }

    /// <summary>
    /// Linhas de detalhe de um evento (tabela com a coluna idreinfdeclaracaoevento)
    /// </summary>
    public abstract class Reinf_Detalhe<T> : BaseBLL where T : class, new()
    {
        /// <summary>
        /// Set once by each subclass constructor to a fixed table name, which is concatenated into
        /// the query.
        /// </summary>
        private readonly string tabela;

        protected Reinf_Detalhe(AvaConnection pConexao, string pTabela) : base(pConexao)
        {
            tabela = pTabela;
        }

        protected List<T> Lista(long pIdEvento)
        {
            // ORDER BY 1 sorts on the table's first column, which makes the order repeatable and
            // decides which row SelectByEvento treats as first.
            return Linhas.Ler<T>(Conexao, "SELECT * FROM " + tabela + " WHERE idreinfdeclaracaoevento = @p0 ORDER BY 1", pIdEvento);
        }

        /// <summary>
        /// Detalhe do evento, ou null
        /// </summary>
        public T SelectByEvento(long pIdEvento)
        {
            List<T> lista = Lista(pIdEvento);
            // An event with no detail row gives null; any rows after the first are ignored.
            return lista.Count > 0 ? lista[0] : null;
        }
    }

    /// <summary>
    /// Each subclass from here down to R9000 only binds the generic reader to its event's detail
    /// table.
    /// </summary>
    public class Reinf_Declaracao_Evento_R1000 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R1000>
    {
        public Reinf_Declaracao_Evento_R1000(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r1000") { }
    }

    public class Reinf_Declaracao_Evento_R2010 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R2010>
    {
        public Reinf_Declaracao_Evento_R2010(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r2010") { }
    }

    public class Reinf_Declaracao_Evento_R2020 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R2020>
    {
        public Reinf_Declaracao_Evento_R2020(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r2020") { }
    }

    public class Reinf_Declaracao_Evento_R2060 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R2060>
    {
        public Reinf_Declaracao_Evento_R2060(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r2060") { }
    }

    public class Reinf_Declaracao_Evento_R2099 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R2099>
    {
        public Reinf_Declaracao_Evento_R2099(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r2099") { }
    }

    public class Reinf_Declaracao_Evento_R9000 : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_R9000>
    {
        public Reinf_Declaracao_Evento_R9000(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_r9000") { }
    }

    /// <summary>
    /// Notas fiscais dos eventos R-2010/R-2020
    /// </summary>
    public class Reinf_Declaracao_Evento_NFs : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_NFs>
    {
        public Reinf_Declaracao_Evento_NFs(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_nfs") { }

        /// <summary>
        /// The `new` modifier hides the single-row base method and returns every note of the event.
        /// A call made through a Reinf_Detalhe reference still returns only the first note.
        /// </summary>
        public new List<Tipos.Reinf_Declaracao_Evento_NFs> SelectByEvento(long pIdEvento)
        {
            return Lista(pIdEvento);
        }
    }

    /// <summary>
    /// Atividades econômicas dos eventos R-2060
    /// </summary>
    public class Reinf_Declaracao_Evento_Atividade_Economica : Reinf_Detalhe<Tipos.Reinf_Declaracao_Evento_Atividade_Economica>
    {
        public Reinf_Declaracao_Evento_Atividade_Economica(AvaConnection pConexao) : base(pConexao, "reinf_declaracao_evento_atividade_economica") { }

        /// <summary>
        /// Hides the base method in the same way, returning all activities instead of only the
        /// first.
        /// </summary>
        public new List<Tipos.Reinf_Declaracao_Evento_Atividade_Economica> SelectByEvento(long pIdEvento)
        {
            return Lista(pIdEvento);
        }
    }

    /// <summary>
    /// Tipos de serviço das notas fiscais
    /// </summary>
    public class Reinf_Declaracao_Evento_NFs_TipoServico : BaseBLL
    {
        public Reinf_Declaracao_Evento_NFs_TipoServico(AvaConnection pConexao) : base(pConexao) { }

        public List<Tipos.Reinf_Declaracao_Evento_NFs_TipoServico> SelectByNotaFiscal(long pIdNotaFiscal)
        {
            // Service types hang off a note's own id, so callers first read the notes of an event
            // and then query per note.
            return Linhas.Ler<Tipos.Reinf_Declaracao_Evento_NFs_TipoServico>(Conexao, "SELECT * FROM reinf_declaracao_evento_nfs_tiposervico WHERE idreinfdeclaracaoeventonfs = @p0", pIdNotaFiscal);
        }
    }

    /// <summary>
    /// Ajustes da CPRB das atividades econômicas
    /// </summary>
    public class Reinf_Declaracao_Evento_Ajuste : BaseBLL
    {
        public Reinf_Declaracao_Evento_Ajuste(AvaConnection pConexao) : base(pConexao) { }

        public List<Tipos.Reinf_Declaracao_Evento_Ajuste> SelectByAtividadeEconomica(long pIdAtividade)
        {
            // Adjustments are keyed by economic-activity id, one level below the event.
            return Linhas.Ler<Tipos.Reinf_Declaracao_Evento_Ajuste>(Conexao, "SELECT * FROM reinf_declaracao_evento_ajuste WHERE idreinfdeclaracaoeventoatividade = @p0", pIdAtividade);
        }
    }

    /// <summary>
    /// Gravação dos totais do fechamento (R-2099) na tabela de mesmo nome da classe
    /// </summary>
    public abstract class Reinf_Sumario<T> : BaseBLL
    {
        protected Reinf_Sumario(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// The table name comes from the runtime class name in lower case. For example,
        /// Reinf_Declaracao_Evento_R2099_Sumario_Rtom writes to
        /// reinf_declaracao_evento_r2099_sumario_rtom, so renaming a subclass changes its target
        /// table.
        /// </summary>
        public void Insert(T pSumario)
        {
            Linhas.Inserir(Conexao, GetType().Name.ToLowerInvariant(), pSumario);
        }
    }

    /// <summary>
    /// Like the other summary classes below, it adds nothing but the row type and, through its
    /// name, the table.
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcoml : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rcoml>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rcoml(AvaConnection pConexao) : base(pConexao) { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcprb : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rcprb>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rcprb(AvaConnection pConexao) : base(pConexao) { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rprest : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rprest>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rprest(AvaConnection pConexao) : base(pConexao) { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad(AvaConnection pConexao) : base(pConexao) { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rtom>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rtom(AvaConnection pConexao) : base(pConexao) { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info : Reinf_Sumario<Tipos.Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info>
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info(AvaConnection pConexao) : base(pConexao) { }
    }
}
