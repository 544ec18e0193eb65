/*
 * Marks an app message as seen, updating only a row that matches both the message code and the
 * driver's CPF.
 */
using System;
using System.Globalization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaChat;

namespace DrateVio.Virtual.BLL
{
    public class Avamobile_Mensagem : BaseBLL
    {
        public Avamobile_Mensagem(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Registra a visualização da mensagem pelo motorista (na data informada, ou agora)
        /// </summary>
        public RetornoPadrao MarcaVisualizada(AvaConnection pConexao, Visualizada pVisualizada)
        {
            // An empty date uses the server's current local time. A non-empty date that LerDataApp
            // cannot read throws FormatException instead of returning a failure result.
            DateTime data = string.IsNullOrEmpty(pVisualizada.dataVisualizacao) ? DateTime.Now
                : Extensoes.LerDataApp(pVisualizada.dataVisualizacao) ?? throw new FormatException("Data inválida: " + pVisualizada.dataVisualizacao);
            // Runs on the pConexao argument, not the inherited Conexao. RETURNING codigo gives a
            // row only when the update matched, which is how an unknown code, or another driver's
            // message, is detected.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "UPDATE avamobile_mensagem SET dtvisualizacao = @p2 WHERE codigo = @p0 AND motorista = @p1 RETURNING codigo",
                pVisualizada.codigo, pVisualizada.cpf, data);
            if (!dr.Read())
                return new RetornoPadrao { sucesso = false, mensagem = "Mensagem não encontrada para o motorista." };
            return new RetornoPadrao { sucesso = true, mensagem = "Mensagem marcada como visualizada." };
        }
    }
}
