/*
 * Lists a driver's purchase orders that have no dtbaixa yet, mapping each row to an Ordem with the
 * emission date as dd/MM/yyyy HH:mm in the invariant culture and the supplier's name from
 * cadastro.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaMobile.OrdemCompra;

namespace DrateVio.Virtual.BLL.AvaMobile
{
    /// <summary>
    /// Ordens de compra liberadas para o motorista
    /// </summary>
    public class OrdemCompra : BaseBLL
    {
        public OrdemCompra(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Ordens ainda pendentes (sem baixa) do motorista, da mais antiga para a mais nova
        /// </summary>
        public RetornoOrdens RetornarOrdens(string pCpfMotorista)
        {
            RetornoOrdens ret = new RetornoOrdens { sucesso = true, ordens = new List<Ordem>() };
            // The LEFT JOIN keeps orders whose supplier has no cadastro row, leaving razaosocial
            // null. Ordering by emission and then number keeps orders with equal times in a fixed
            // order.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao, "SELECT o.*, c.razaosocial FROM ordemcompra o LEFT JOIN cadastro c ON c.codigo = o.fornecedor " +
                "WHERE o.motorista = @p0 AND o.dtbaixa IS NULL ORDER BY o.dtemissao, o.numero", pCpfMotorista);
            // dtemissao, descricao and valor are read without null checks, while a null supplier
            // name or vehicle becomes null.
            while (dr.Read())
                ret.ordens.Add(new Ordem
                {
                    grupo = Convert.ToInt32(dr["grupo"]),
                    empresa = Convert.ToInt32(dr["empresa"]),
                    numero = Convert.ToInt32(dr["numero"]),
                    dataEmissao = ((DateTime)dr["dtemissao"]).ToString("dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture),
                    fornecedor = dr["razaosocial"] == DBNull.Value ? null : Convert.ToString(dr["razaosocial"]),
                    veiculo = dr["veiculo"] == DBNull.Value ? null : Convert.ToString(dr["veiculo"]),
                    descricao = Convert.ToString(dr["descricao"]),
                    valor = Convert.ToDecimal(dr["valor"])
                });
            // An empty result still succeeds, with the message "0 ordem(ns) pendente(s)."
            ret.mensagem = ret.ordens.Count + " ordem(ns) pendente(s).";
            return ret;
        }
    }
}
