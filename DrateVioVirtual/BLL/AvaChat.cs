/*
 * Serves a driver's chat data, keyed by CPF, to the app. BuscarMensagem claims pending messages
 * with a single UPDATE … RETURNING, which stamps dtenvio on each row with a null dtenvio and
 * returns those rows, so a message comes back from one call only. BuscarGrupo lists the groups the
 * driver belongs to through the membership table. Both methods fill a list created up front and
 * set sucesso to true, even when nothing is found.
 */
using System;
using System.Collections.Generic;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaChat;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Mensagens e grupos de mensagens dos motoristas
    /// </summary>
    public class AvaChat : BaseBLL
    {
        public AvaChat(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Mensagens ainda não enviadas ao dispositivo do motorista; as devolvidas passam a constar como enviadas
        /// </summary>
        public RetornoBuscaMensagem BuscarMensagem(string pCpf)
        {
            RetornoBuscaMensagem ret = new RetornoBuscaMensagem { mensagens = new List<Mensagem>() };
            // The UPDATE marks the rows and returns them in the same statement, so no separate
            // SELECT runs between finding messages and marking them sent. Calling the method again
            // returns only messages that have arrived since.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "UPDATE avamobile_mensagem SET dtenvio = now() WHERE motorista = @p0 AND dtenvio IS NULL " +
                "RETURNING codigo, grupomensagem, mensagem, to_char(dtmensagem, 'DD/MM/YYYY HH24:MI:SS') AS data", pCpf);
            while (dr.Read())
                ret.mensagens.Add(new Mensagem
                {
                    codigo = Convert.ToInt32(dr["codigo"]),
                    grupoMensagem = Convert.ToInt32(dr["grupomensagem"]),
                    mensagem = Convert.ToString(dr["mensagem"]),
                    data = Convert.ToString(dr["data"])
                });
            // RETURNING gives no guaranteed row order, so messages are sorted by ascending codigo
            // before being returned.
            ret.mensagens.Sort((a, b) => a.codigo.CompareTo(b.codigo));
            ret.sucesso = true;
            return ret;
        }

        /// <summary>
        /// Grupos de mensagens de que o motorista participa
        /// </summary>
        public RetornoBuscaGrupo BuscarGrupo(string pCpf)
        {
            RetornoBuscaGrupo ret = new RetornoBuscaGrupo { grupos = new List<Grupo>() };
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT g.codigo, g.descricao FROM avamobile_grupomensagem g " +
                "JOIN avamobile_grupomensagem_motorista m ON m.grupomensagem = g.codigo WHERE m.motorista = @p0 ORDER BY g.codigo", pCpf);
            while (dr.Read())
                ret.grupos.Add(new Grupo { codigo = Convert.ToInt32(dr["codigo"]), descricao = Convert.ToString(dr["descricao"]) });
            ret.sucesso = true;
            return ret;
        }
    }
}
