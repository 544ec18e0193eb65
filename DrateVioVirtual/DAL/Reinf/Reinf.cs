/*
 * Draws new key values for the summary tables of the R-2099 closing event from each table's serial
 * sequence. Each subclass only fixes the key column. The table name comes from the subclass's own
 * name in lower case, so a class must be named exactly like its table.
 */
using System;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.DAL.Reinf
{
    /// <summary>
    /// Chaves dos totais do fechamento (R-2099): a sequência da chave da tabela de mesmo nome da classe
    /// </summary>
    public abstract class Reinf_Sumario : BaseDALFactory
    {
        /// <summary>
        /// Serial column whose PostgreSQL sequence supplies the keys.
        /// </summary>
        private readonly string coluna;

        protected Reinf_Sumario(AvaConnection pConexao, string pColuna) : base(pConexao)
        {
            coluna = pColuna;
        }

        public long GeraSequencia()
        {
            // pg_get_serial_sequence finds the sequence behind the table and column, and nextval
            // advances it. For Reinf_Declaracao_Evento_R2099_Sumario_Rtom this queries table
            // reinf_declaracao_evento_r2099_sumario_rtom and column
            // idreinfdeclaracaoeventor2099rtom. A drawn value is not returned to the sequence if
            // the caller rolls back or never inserts.
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(AvaConection, "SELECT nextval(pg_get_serial_sequence(@p0, @p1)) AS s", GetType().Name.ToLowerInvariant(), coluna);
            dr.Read();
            return Convert.ToInt64(dr["s"]);
        }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcoml : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rcoml(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rcoml") { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcprb : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rcprb(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rcprb") { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rprest : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rprest(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rprest") { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rrecrepad") { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rtom(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rtom") { }
    }

    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info : Reinf_Sumario
    {
        public Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info(AvaConnection pConexao) : base(pConexao, "idreinfdeclaracaoeventor2099rtominfo") { }
    }
}
