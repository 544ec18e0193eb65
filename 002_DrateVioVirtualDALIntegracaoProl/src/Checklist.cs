/*
 * Reads and writes vehicle checklist data in PostgreSQL by building SQL text, escaping string
 * values and running it through Generico.SelectByQueryString on the connection held by the base
 * class. Read methods walk the returned PgSqlDataReader row by row and map columns onto the
 * ChecklistsFiltro, FarolChecklist and questionnaire transport types. When several rows belong to
 * one parent (a question, a day, a questionnaire), the rows are grouped by watching a key column
 * change between consecutive rows, so the SQL ordering matters. A checklist is created with
 * adicionarAvaliacaoQuestao, answered with enviaRespostaAvaliacao and closed with
 * finalizaAvaliacao, all keyed by the evaluation code the database returns.
 */
using DrateVio.Virtual.Types.IntegracaoProlog.Checklist;
using DrateVio.Virtual.OpenAccess;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Devart.Data.PostgreSql;

namespace DrateVio.Virtual.DAL.IntegracaoProlog
{
    /// <summary>
    /// Data access class for checklist integration; every method builds its own SQL, so there is no
    /// state shared between calls besides the connection passed to the base constructor.
    /// </summary>
    public class Checklist : BaseDALFactory
    {
        /// <summary>
        /// The connection is handed to BaseDALFactory and later read back through this.AvaConection
        /// by every query in the class.
        /// </summary>
        public Checklist(AvaConnection pConexao) : base(pConexao)
        {
        }

        /// <summary>
        /// Prepares a value for a PostgreSQL E'...' literal, where a backslash is an escape
        /// character: backslashes are doubled first and then single quotes are doubled, so a'b\c
        /// becomes a''b\\c. Null comes back as null, and String.Format writes a null argument as
        /// empty text, so a null value ends up as E''.
        /// </summary>
        private static string escaparTexto(string valor)
        {
            return valor == null ? null : valor.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Loads one checklist by its code, expecting the function to return one row per question
        /// of that checklist. Header fields are rewritten on every row, so the values of the last
        /// row are the ones kept, while each row adds one question to a single shared list.
        /// </summary>
        public ChecklistsFiltro buscarAvaliacaoFiltro(int codigo)
        {
            StringBuilder sb = new StringBuilder();
            ChecklistsFiltro cf = new ChecklistsFiltro();
            sb.Append("SELECT  ");
            sb.Append("        * ");
            sb.Append("        FROM cyrotra.fnc_buscar_checklist( ");
            // Group and company are fixed at 1 here and in most other queries of this class.
            sb.AppendFormat(" {0}, ", 1);//grupo
            sb.AppendFormat(" {0}, ", 1);//empresa
            sb.AppendFormat(" {0})  ", codigo);//codigo do checklist

            List<ChecklistsFiltro.ChecklistFiltro> checklists = new List<ChecklistsFiltro.ChecklistFiltro>();
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            // A single evaluation object and question list are shared across all rows, so each
            // row's question accumulates into the same avaliacao.
            ChecklistsFiltro.AvaliacaoFiltro avs = new ChecklistsFiltro.AvaliacaoFiltro();
            List<ChecklistsFiltro.QuestaoFiltro> questoes = new List<ChecklistsFiltro.QuestaoFiltro>();
            
            ChecklistsFiltro.ChecklistFiltro cli = new ChecklistsFiltro.ChecklistFiltro();

            // sucesso turns true only when at least one row comes back; with no rows the method
            // still returns a list holding one blank checklist and sucesso left at its default.
            while (dr.Read())
            {
                cf.sucesso = true;
                cli = new ChecklistsFiltro.ChecklistFiltro();
                cli.codigoChecklist = Convert.ToInt32(dr["codigochecklist"]);
                cli.codigoQuestionario = Convert.ToInt32(dr["codigomodelo"]);
                cli.dataHoraRealizacao = Convert.ToString(dr["dtrealizacao"]);
                // kmveiculo may not convert to an integer, for example when it is DBNull, which
                // makes Convert.ToInt32 throw InvalidCastException; the odometer then falls back
                // to 0.
                try
                {
                    cli.odometro = Convert.ToInt32(dr["kmveiculo"]);
                }
                catch (Exception)
                {
                    cli.odometro = 0;
                }
                cli.placa = Convert.ToString(dr["veiculo"]);
                cli.quantidadeRespostasNaoOk = Convert.ToInt32(dr["qtdrespostanok"]);
                cli.quantidadeRespostasOk = Convert.ToInt32(dr["qtdrespostaok"]);
                cli.tempoRealizacao = Convert.ToString(dr["temporealizacao"]);
                cli.tipo = Convert.ToString(dr["tipochecklist"]);
                ChecklistsFiltro.Colaborador col = new ChecklistsFiltro.Colaborador();
                col.nome = Convert.ToString(dr["nomecolaborador"]);
                col.cpf = Convert.ToString(dr["cpfcolaborador"]);
                cli.colaborador = col;
                                
                ChecklistsFiltro.QuestaoFiltro q = new ChecklistsFiltro.QuestaoFiltro();
                q.descricao = Convert.ToString(dr["questao"]);
                q.complemento = Convert.ToString(dr["questaocomplemento"]);
                // Answer options arrive as one pipe-separated string, so "OK|NOK|" splits into
                // "OK", "NOK" and an empty piece that the length check below drops.
                string[] respostasAlternativas = Convert.ToString(dr["opcoesresposta"]).Split('|');
                List<ChecklistsFiltro.AlternativaFiltro> alternativas = new List<ChecklistsFiltro.AlternativaFiltro>();
                ChecklistsFiltro.RespostaFiltro res = new ChecklistsFiltro.RespostaFiltro();
                foreach (string rsp in respostasAlternativas)
                {
                    if (rsp.Length > 0)
                    {
                        if (rsp != null && !rsp.Equals(""))
                        {
                            ChecklistsFiltro.AlternativaFiltro alt = new ChecklistsFiltro.AlternativaFiltro();
                            alt.descricao = rsp;
                            // An option is marked selected only when it matches the resposta
                            // column exactly, case and spacing included; options that differ in
                            // either are left unselected.
                            if (Convert.ToString(dr["resposta"]).Equals(rsp))
                            {
                                alt.selecionada = true;
                            }
                            else
                            {
                                alt.selecionada = false;
                            }
                            alternativas.Add(alt);
                        }
                    }


                }
                res.observacao = Convert.ToString(dr["observacaoresposta"]);
                res.alternativas = alternativas;

                q.resposta = res;
                questoes.Add(q);
                // Reassigning the same shared list and evaluation on every row is harmless; it
                // leaves cli pointing at the full question set built so far.
                avs.questoes = questoes;
                cli.avaliacao = avs;
            }
            // Only the object from the final row is added, which matches the
            // one-checklist-per-call design described above.
            checklists.Add(cli);
            cf.checklists = checklists;

            return cf;
        }

        /// <summary>
        /// Lists checklists matching the given filters, producing one ChecklistFiltro per returned
        /// row with header data only, without questions or answers.
        /// </summary>
        public ChecklistsFiltro buscarChecklistFiltro(int filial, int unidade, string dataInicial, string dataFinal, string veiculo, string tipoVeiculo, string colaborador)
        {
            StringBuilder sb = new StringBuilder();
            ChecklistsFiltro cf = new ChecklistsFiltro();
            sb.Append("SELECT  ");
            sb.Append("        * ");
            sb.Append("        FROM cyrotra.fnc_listar_checklist( ");
            sb.AppendFormat(" {0}, ", 1);//grupo
            sb.AppendFormat(" {0}, ", 1);//empresa
            sb.AppendFormat(" {0},  ", filial);
            sb.AppendFormat(" {0},  ", unidade);
            // Dates are sent as text and cast with ::date on the server, so they must be in a
            // format PostgreSQL accepts for a date literal.
            sb.AppendFormat(" E'{0}'::date,  ", escaparTexto(dataInicial));
            sb.AppendFormat(" E'{0}'::date,  ", escaparTexto(dataFinal));
            sb.AppendFormat(" E'{0}',  ", escaparTexto(veiculo));
            sb.AppendFormat(" E'{0}',  ", escaparTexto(tipoVeiculo));
            sb.AppendFormat(" E'{0}')  ", escaparTexto(colaborador));

            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            List<ChecklistsFiltro.ChecklistFiltro> checkls = new List<ChecklistsFiltro.ChecklistFiltro>();
            // Each row becomes its own checklist entry; sucesso is true as soon as one row is read
            // and stays at its default for an empty result, with an empty list.
            while (dr.Read())
            {
                cf.sucesso = true;
                ChecklistsFiltro.ChecklistFiltro cli = new ChecklistsFiltro.ChecklistFiltro();
                cli.codigoChecklist = Convert.ToInt32(dr["codigochecklist"]);
                cli.codigoQuestionario = Convert.ToInt32(dr["codigomodelo"]);
                cli.dataHoraRealizacao = Convert.ToString(dr["dtrealizacao"]);
                try
                {
                    cli.odometro = Convert.ToInt32(dr["kmveiculo"]);
                }
                catch (Exception)
                {
                    cli.odometro = 0;
                }
                cli.placa = Convert.ToString(dr["veiculo"]);
                cli.quantidadeRespostasNaoOk = Convert.ToInt32(dr["qtdrespostanok"]);
                cli.quantidadeRespostasOk = Convert.ToInt32(dr["qtdrespostaok"]);
                cli.tempoRealizacao = Convert.ToString(dr["temporealizacao"]);
                cli.tipo = Convert.ToString(dr["tipochecklist"]);
                ChecklistsFiltro.Colaborador col = new ChecklistsFiltro.Colaborador();
                col.nome = Convert.ToString(dr["nomecolaborador"]);
                col.cpf = Convert.ToString(dr["cpfcolaborador"]);
                cli.colaborador = col;
                checkls.Add(cli);
            }
            cf.checklists = checkls;
            return cf;
        }

        /// <summary>
        /// Builds the vehicle signal report: rows from the report function are read into flat
        /// vehicle records, then grouped into FarolDia entries by consecutive date. The grouping
        /// relies on the function returning rows ordered by date, because a date that reappears
        /// later starts a new day entry.
        /// </summary>
        public FarolChecklist farolChecklist(int filial, int unidade, string dataInicial, string dataFinal, bool buscarRetroativo)
        {
            StringBuilder sb = new StringBuilder();
            FarolChecklist ff = new FarolChecklist();
            sb.Append("SELECT  ");
            sb.Append("        * ");
            sb.Append("        FROM cyrotra.fnc_relatorio_farolveiculos( ");
            sb.AppendFormat(" {0}, ", 1);//grupo
            sb.AppendFormat(" {0}, ", 1);//empresa
            sb.AppendFormat(" {0},  ", filial);
            sb.AppendFormat(" {0},  ", unidade);
            sb.AppendFormat(" E'{0}'::date,  ", escaparTexto(dataInicial));
            sb.AppendFormat(" E'{0}'::date,  ", escaparTexto(dataFinal));
            // The boolean is formatted as True or False, which PostgreSQL reads as its boolean
            // keywords since keywords are case-insensitive.
            sb.AppendFormat(" {0})  ", buscarRetroativo);

            bool sucesso = false;
            List<FarolChecklist.FarolDia> ft = new List<FarolChecklist.FarolDia>();
            List<FarolChecklist.FarolDia.VeiculoChecklist> vlc = new List<FarolChecklist.FarolDia.VeiculoChecklist>();
            // First pass stores every row here before any grouping, so the second pass can compare
            // each record's date with the date of the group currently being built.
            List<FarolChecklist.FarolDia.VeiculoChecklist> veiculosLidos = new List<FarolChecklist.FarolDia.VeiculoChecklist>();

            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr.Read())
            {
                sucesso = true;
                FarolChecklist.FarolDia.VeiculoChecklist vl = new FarolChecklist.FarolDia.VeiculoChecklist();
                vl.data = Convert.ToString(dr["dtfarol"]);
                // Keeps only the first ten characters of the date text, the date part when dtfarol
                // renders as a date followed by a time; this assumes the text is at least ten
                // characters long.
                vl.data = vl.data.Substring(0, 10);
                vl.placa = Convert.ToString(dr["veiculo"]);
                vl.descItemCritico = Convert.ToString(dr["itenscriticos"]);
                vl.descAvaliacoes = Convert.ToString(dr["checklists"]);
                veiculosLidos.Add(vl);

            }


            // With no rows, no day entries are created and sucesso stays false.
            if (veiculosLidos.Count > 0)
            {
                String data = veiculosLidos[0].data;
                int i = 0;

                foreach (FarolChecklist.FarolDia.VeiculoChecklist veiculoLido in veiculosLidos)
                {
                    FarolChecklist.FarolDia.VeiculoChecklist vl = new FarolChecklist.FarolDia.VeiculoChecklist();
                    // A change of date closes the group collected so far and starts a new list;
                    // for dates A, A, B the first two vehicles go into day A and the third starts
                    // day B.
                    if (!data.Equals(veiculoLido.data))
                    {
                        FarolChecklist.FarolDia ftt = new FarolChecklist.FarolDia();
                        ftt.data = data;
                        ftt.veiculosChecklist = vlc;
                        ft.Add(ftt);
                        // i counts processed records, so veiculosLidos[i] is the current record
                        // and this takes the new date.
                        data = veiculosLidos[i].data;
                        vlc = new List<FarolChecklist.FarolDia.VeiculoChecklist>();

                    }

                    vl.placa = veiculoLido.placa;

                    List<FarolChecklist.FarolDia.ItemCritico> itCritico = new List<FarolChecklist.FarolDia.ItemCritico>();
                    // Critical items are pipe-separated entries of description,date; empty pieces,
                    // such as the one after a trailing pipe, are skipped by the check below.
                    foreach (String CritStr in veiculoLido.descItemCritico.Split('|'))
                    {
                        String[] spl = CritStr.Split(',');
                        if (spl.Length > 0 && spl[0] != null && !spl[0].Trim().Equals(""))
                        {
                            FarolChecklist.FarolDia.ItemCritico fit = new FarolChecklist.FarolDia.ItemCritico();
                            fit.descricao = spl[0];
                            fit.data = spl[1];
                            itCritico.Add(fit);
                        }
                    }
                    List<FarolChecklist.FarolDia.Avaliacao> ava = new List<FarolChecklist.FarolDia.Avaliacao>();
                    // Evaluations are pipe-separated entries whose semicolon fields are read in
                    // the order tipo;data;codigo;usuario, with the third field parsed as an
                    // integer.
                    foreach (String AvalStr in veiculoLido.descAvaliacoes.Split('|'))
                    {
                        String[] spl = AvalStr.Split(';');
                        if (spl.Length > 0 && spl[0] != null && !spl[0].Trim().Equals(""))
                        {
                            FarolChecklist.FarolDia.Avaliacao avaliacao = new FarolChecklist.FarolDia.Avaliacao();
                            avaliacao.codigo = Int32.Parse(spl[2]);
                            avaliacao.data = spl[1];
                            avaliacao.tipo = spl[0];
                            avaliacao.usuario = spl[3];
                            ava.Add(avaliacao);
                        }
                    }

                    vl.itensCriticos = itCritico;
                    vl.avaliacoes = ava;
                    vlc.Add(vl);
                    i = i + 1;
                }

                // The loop only closes a day when the date changes, so the last group is added
                // here after the loop ends.
                FarolChecklist.FarolDia ftr = new FarolChecklist.FarolDia();
                ftr.data = data;
                ftr.veiculosChecklist = vlc;
                ft.Add(ftr);
                vlc = new List<FarolChecklist.FarolDia.VeiculoChecklist>();
            }


            ff.farolDia = ft;
            ff.sucesso = sucesso;
            return ff;
        }

        /// <summary>
        /// Looks up the client and its link code bound to a vehicle and questionnaire; if several
        /// rows match, the last one read wins, and with no rows the returned object keeps its
        /// default values.
        /// </summary>
        public AdicionarAvaliacaoCliente buscaQuestionario(string veiculo, int codigoQuestionario)
        {

            StringBuilder sb = new StringBuilder();
            AdicionarAvaliacaoCliente ret = new AdicionarAvaliacaoCliente();

            sb.Append("        SELECT  ");
            sb.Append("        cnpjcpfcodigo,  vinculocnpjcpfcodigo ");
            sb.Append("        FROM veiculo_questionario ");
            sb.AppendFormat("  WHERE grupo = {0}", 1);
            sb.AppendFormat("  AND empresa = {0}", 1);
            sb.AppendFormat("  AND veiculo = E'{0}'", escaparTexto(veiculo));
            sb.AppendFormat("  AND questionario = {0}", codigoQuestionario);
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr.Read())
            {
                ret.cnpjCpfCodigo = Convert.ToString(dr["cnpjcpfcodigo"]);
                int vinculo = 0;
                // A DBNull link renders as empty text, which fails TryParse and is stored as null
                // rather than 0.
                if (!Int32.TryParse(dr["vinculocnpjcpfcodigo"].ToString(), out vinculo))
                {
                    ret.vinculo = null;
                }
                else
                {
                    ret.vinculo = vinculo;
                }

            }
            return ret;
        }

        /// <summary>
        /// Assigns a driver to an evaluation by its code, setting vinculomotorista to 3. The UPDATE
        /// goes through the same select helper and the reader is simply drained, since no rows are
        /// expected back.
        /// </summary>
        public void atualizaMotoristaAvaliacao(int codigoAvaliacao, string cpfMotorista)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat(" UPDATE avaliacao SET motorista  = E'{0}', vinculomotorista = 3 ", escaparTexto(cpfMotorista));
            sb.AppendFormat("  WHERE grupo = {0} ", 1);
            sb.AppendFormat("  AND empresa = {0} ", 1);
            sb.AppendFormat("  AND codigo = {0} ", codigoAvaliacao);
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr.Read())
            {

            }
        }

        /// <summary>
        /// Assigns the driver to the vehicle's evaluation that was issued today and is not yet
        /// finalized, but only when that evaluation has no driver yet.
        /// </summary>
        public void atualizaMotoristaAvaliacao(String cpfMotorista, String veiculo)
        {
            var sb = new StringBuilder();
            sb.AppendFormat(" SELECT ");
            sb.AppendFormat(" avaliacao.codigo, avaliacao.motorista ");
            sb.AppendFormat(" FROM avaliacao ");
            sb.AppendFormat(" JOIN avaliacao_veiculo ON avaliacao_veiculo.grupo = avaliacao.grupo ");
            sb.AppendFormat(" AND avaliacao_veiculo.empresa = avaliacao.empresa ");
            sb.AppendFormat(" AND avaliacao_veiculo.codigo = avaliacao.codigo ");
            sb.AppendFormat(" WHERE ");
            sb.AppendFormat(" avaliacao.grupo = 1 ");
            sb.AppendFormat(" AND avaliacao.empresa = 1 ");
            // Casting dtemissao to DATE compares only the day part with the server's current date,
            // so evaluations issued on earlier days are ignored.
            sb.AppendFormat(" AND avaliacao.dtemissao::DATE = current_Date ");
            sb.AppendFormat(" AND avaliacao.dtfinalizacao IS NULL ");
            sb.AppendFormat(" AND avaliacao_veiculo.veiculo = E'{0}' ", escaparTexto(veiculo));
            // Ordering by situacaoutilizar with LIMIT 1 picks a single candidate evaluation when
            // several open ones exist for the vehicle today.
            sb.AppendFormat(" ORDER BY avaliacao.situacaoutilizar ");
            sb.AppendFormat(" LIMIT 1 ");

            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr.Read())
            {
                int scodavaliacao = Convert.ToInt32(dr["codigo"]);
                string cpfDormotorista = Convert.ToString(dr["motorista"]);
                // Convert.ToString turns DBNull into empty text, so a null driver column also
                // counts as unassigned; an evaluation that already has a driver is left unchanged.
                if (scodavaliacao > 0 && cpfDormotorista.Equals(""))
                {
                    sb = new StringBuilder();
                    sb.AppendFormat(" UPDATE avaliacao SET motorista  = E'{0}', vinculomotorista=3 ", escaparTexto(cpfMotorista));
                    sb.AppendFormat("  WHERE grupo = {0} ", 1);
                    sb.AppendFormat("  AND empresa = {0} ", 1);
                    sb.AppendFormat("  AND codigo = {0} ", scodavaliacao);
                    PgSqlDataReader dr2 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
                    while (dr2.Read())
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Generates a checklist for a vehicle and returns its questions grouped per vehicle with
        /// their answer options. The generating function is queried three times with the same
        /// arguments: first for the error flag, then for the distinct vehicles, then for the
        /// question rows of each vehicle.
        /// </summary>
        public PerguntasAlternativasQuestionario adicionarAvaliacaoQuestao(int grupo, int empresa, string veiculo, string cliente, int? vinculo, int usuario, String tipo)
        {
            StringBuilder sb = new StringBuilder();
            PerguntasAlternativasQuestionario ret = new PerguntasAlternativasQuestionario();
            ret.sucesso = false;
            int tipoAvaliacao = 0;
            // Any value other than exactly "Saida" selects evaluation type 2.
            if (tipo.Equals("Saida")) { tipoAvaliacao = 1; }else { tipoAvaliacao = 2; }
            // A missing link is sent as 0, because the SQL text needs a number in this position.
            if (vinculo == null) { vinculo = 0; }
            
            sb.Append("SELECT  ");
            sb.Append("        erro ");
            sb.Append("        FROM cyrotra.fnc_avaliacao_gerar_cyrotra( ");
            sb.AppendFormat(" {0}, ", grupo);
            sb.AppendFormat(" {0}, ", empresa);
            sb.AppendFormat(" E'{0}',  ", escaparTexto(veiculo));
            sb.AppendFormat(" E'{0}',  ", escaparTexto(cliente));
            sb.AppendFormat(" {0},  ",vinculo);
            sb.AppendFormat(" {0},  ", usuario);
            sb.AppendFormat(" {0})  ", tipoAvaliacao);
            // LIMIT 1 keeps only the first row, since only its erro flag is inspected; the extra
            // format argument is not used by this text.
            sb.AppendFormat(" LIMIT 1", tipoAvaliacao);
            PgSqlDataReader dr1 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr1.Read())
            {
                // When the function reports an error, sucesso stays false and veiculoQuestoes is
                // left unset.
                if(Convert.ToBoolean(dr1["erro"]) == true)
                {
                    ret.sucesso = false;
                }
                else
                {
                    // GROUP BY collapses the question rows to one row per vehicle, type and last
                    // recorded marker.
                    sb = new StringBuilder();
                    sb.Append("SELECT  ");
                    sb.Append("        veiculo, tipoveiculo, ultimomarcadorveiculo ");
                    sb.Append("        FROM  cyrotra.fnc_avaliacao_gerar_cyrotra( ");
                    sb.AppendFormat(" {0}, ", grupo);
                    sb.AppendFormat(" {0}, ", empresa);
                    sb.AppendFormat(" E'{0}',  ", escaparTexto(veiculo));
                    sb.AppendFormat(" E'{0}',  ", escaparTexto(cliente));
                    sb.AppendFormat(" {0},  ", vinculo);
                    sb.AppendFormat(" {0},  ", usuario);
                    sb.AppendFormat(" {0})  ", tipoAvaliacao);
                    sb.Append("    GROUP BY    veiculo , tipoveiculo, ultimomarcadorveiculo");
                    PgSqlDataReader dr2 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
                    List<VeiculoQuestao> veiculosQuestao = new List<VeiculoQuestao>();

                    while (dr2.Read())
                    {
                        /* PREENCHIMENTO DOS VEICULOS */
                        String veiculoPl = Convert.ToString(dr2["veiculo"]);
                        int tipoVeiculo = Convert.ToInt32(dr2["tipoveiculo"]);
                        int ultimomarcadorveiculo = Convert.ToInt32(dr2["ultimomarcadorveiculo"]);
                        // The vehicle marker is taken as the highest of three sources: the
                        // function's last marker, the newest positive marker in avaliacao_veiculo
                        // and the newest marker in monitoramentomediapneus.
                        sb = new StringBuilder();
                        sb.Append("SELECT marcadorveiculo ");
                        sb.Append("FROM avaliacao_veiculo ");
                        sb.AppendFormat(" WHERE grupo = {0} ", 1);
                        sb.AppendFormat(" AND empresa = {0} ", 1);
                        sb.AppendFormat(" AND veiculo = E'{0}' ", escaparTexto(veiculoPl));
                        sb.AppendFormat(" AND marcadorveiculo > 0 ");
                        sb.Append(" ORDER BY dtinc DESC, marcadorveiculo DESC ");
                        sb.Append(" LIMIT 1 ");
                        int MarcadorRet = 0;
                        PgSqlDataReader dr3 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
                        // Conversion errors are swallowed, so a marker that cannot be read leaves
                        // MarcadorRet at 0.
                        while (dr3.Read())
                        {
                            try {
                                MarcadorRet = Convert.ToInt32(dr3["marcadorveiculo"]);
                            }catch(Exception e) { }
                        }
                        sb = new StringBuilder();
                        sb.Append("SELECT marcadorveiculo ");
                        sb.Append("FROM monitoramentomediapneus ");
                        sb.AppendFormat(" WHERE grupo = {0} ", 1);
                        sb.AppendFormat(" AND empresa = {0} ", 1);
                        sb.AppendFormat(" AND veiculo = E'{0}' ", escaparTexto(veiculoPl));
                        sb.AppendFormat(" ORDER BY datamedida DESC, marcadorveiculo desc ");
                        sb.AppendFormat(" LIMIT 1 ");
                        dr3 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
                        // The tyre reading replaces the evaluation marker only when larger; for
                        // example, evaluation 1200 and tyre 1150 keeps 1200.
                        while (dr3.Read())
                        {
                            int MarcadorPneu = 0;
                            try
                            {
                                MarcadorPneu = Convert.ToInt32(dr3["marcadorveiculo"]);
                                if(MarcadorPneu> MarcadorRet)
                                {
                                    MarcadorRet = MarcadorPneu;
                                }
                            }
                            catch { };
                        }
                        // The result is used only if it is positive and above the function's
                        // value; with last marker 1000 and MarcadorRet 1200, the vehicle is
                        // returned with 1200.
                        if(MarcadorRet > 0)
                        {
                            if(MarcadorRet > ultimomarcadorveiculo)
                            {
                                ultimomarcadorveiculo = MarcadorRet;
                            }
                        }
                        
                        VeiculoQuestao veiculoQuestao = new VeiculoQuestao();
                        Veiculo veiculo1 = new Veiculo();
                        veiculo1.placa = veiculoPl;
                        veiculo1.tipoVeiculo = tipoVeiculo;
                        veiculo1.marcador = ultimomarcadorveiculo;
                        veiculoQuestao.veiculo = veiculo1;
                        /* FIM PREENCHIMENTO DOS VEICULOS */

                        /* TRATATIVA PARA RETORNO COM AS QUESTOES */

                        sb = new StringBuilder();
                        sb.Append("SELECT ");
                        sb.Append("        grupo,  ");
                        sb.Append("        empresa, ");
                        sb.Append("        codigo as codigoavaliacao,  ");
                        sb.Append("        sequencia as sequenciaquestao,  ");
                        sb.Append("        sequenciaresposta as codigoresposta ,  ");
                        sb.Append("        dtemissao,  ");
                        sb.Append("        utilizacao,  ");
                        sb.Append("        tipoitem,  ");
                        sb.Append("        obrigatorioobservacao,  ");
                        sb.Append("        obrigatorioimagem,  ");
                        sb.Append("        respostapadrao as codigorespostapadrao,  ");
                        sb.Append("        grupoquestionariodescricao,  ");
                        sb.Append("        questaodescricao,  ");
                        sb.Append("        questaocomplementodescricao, ");
                        sb.Append("        erro, ");
                        sb.Append("        erromensagem,");
                        sb.Append("        obrigatorioobservacaoresposta,  ");
                        sb.Append("        respostadescricao  ");
                        sb.Append("        FROM cyrotra.fnc_avaliacao_gerar_cyrotra( ");
                        sb.AppendFormat(" {0}, ", grupo);
                        sb.AppendFormat(" {0}, ", empresa);
                        sb.AppendFormat(" E'{0}',  ", escaparTexto(veiculo));
                        sb.AppendFormat(" E'{0}',  ", escaparTexto(cliente));
                        sb.AppendFormat(" {0},  ", vinculo);
                        sb.AppendFormat(" {0},  ", usuario);
                        sb.AppendFormat(" {0})  ", tipoAvaliacao);
                        // The WHERE clause filters the function's rows to the current vehicle, and
                        // ORDER BY sequenciaquestao keeps all rows of one question next to each
                        // other, which the grouping loop below depends on.
                        sb.AppendFormat("  WHERE veiculo = E'{0}' ", escaparTexto(veiculoPl));
                        sb.AppendFormat(" ORDER BY sequenciaquestao ");

                        PgSqlDataReader dr3_2 = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
                        List<Questao> questoes = new List<Questao>();
                        List<Resposta> respostas = new List<Resposta>();
                        Questao questao = new Questao();
                        Resposta resposta = new Resposta();
                        int marcadorQuestao = 0;
                        while (dr3_2.Read())
                        {
                            // marcadorQuestao uses 0 as the "no question yet" value, so the first
                            // row sets it; each row of the same sequence adds one answer to the
                            // current question.
                            if(marcadorQuestao == 0) { marcadorQuestao = Convert.ToInt32(dr3_2["sequenciaquestao"]); }
                            if (marcadorQuestao == Convert.ToInt32(dr3_2["sequenciaquestao"]))
                            {
                                respostas = processaResposta(dr3_2, resposta, respostas);
                                questao = processaQuestao(dr3_2, questao, respostas);
                            }
                            else
                            {
                                // A new sequence number closes the previous question and starts
                                // fresh answer and question objects for this row.
                                questoes.Add(questao);
                                questao = new Questao();
                                resposta = new Resposta();
                                respostas = new List<Resposta>();
                                respostas = processaResposta(dr3_2, resposta, respostas);
                                questao = processaQuestao(dr3_2, questao, respostas);
                                marcadorQuestao = Convert.ToInt32(dr3_2["sequenciaquestao"]);
                            }
                        }
                        // The last question is added after the loop; when no rows come back, this
                        // adds the initial empty Questao.
                        questoes.Add(questao);
                        veiculoQuestao.questoes = questoes;
                        veiculosQuestao.Add(veiculoQuestao);
                    }
                    ret.veiculoQuestoes = veiculosQuestao;
                    ret.sucesso = true;
                }



            }
            return ret;
        }

        /// <summary>
        /// Copies the question columns of the current row onto quest and attaches the answer list.
        /// It is called for every answer row, so the fields are rewritten with the same values each
        /// time for one question.
        /// </summary>
        private Questao processaQuestao(PgSqlDataReader dr3, Questao quest, List<Resposta> respostas)
        {

            quest.codigoAvaliacao = Convert.ToInt32(dr3["codigoavaliacao"]);
            quest.descricao = Convert.ToString(dr3["questaodescricao"]);
            quest.agrupamento = Convert.ToString(dr3["grupoquestionariodescricao"]);
            quest.complemento = Convert.ToString(dr3["questaocomplementodescricao"]);
            quest.obrigatorioImagem = Convert.ToInt32(dr3["obrigatorioimagem"]);
            quest.obrigatorioObservacao = Convert.ToInt32(dr3["obrigatorioobservacao"]);
            quest.sequenciaQuestao = Convert.ToInt32(dr3["sequenciaquestao"]);
            quest.tipoResposta = Convert.ToInt32(dr3["tipoitem"]);
            quest.respostas = respostas;
            return quest;
        }

        /// <summary>
        /// Builds one Resposta from the current row and appends it to the list it was given,
        /// returning that same list. The resp argument is replaced immediately, so the caller's
        /// object is not filled.
        /// </summary>
        private List<Resposta> processaResposta(PgSqlDataReader dr3, Resposta resp, List<Resposta> respostas)
        {
            resp = new Resposta();
            resp.descricao = Convert.ToString(dr3["respostadescricao"]);
            int ret = 0; // variavel utilizada para realizar a conversão aonde aplica técnicas para identificação dos nulos
            // DBNull columns render as empty text, which fails TryParse, so a missing value
            // becomes null instead of 0.
            if (!Int32.TryParse(dr3["obrigatorioobservacaoresposta"].ToString(), out ret)) { resp.obrigatorioObservacao = null; } else { resp.obrigatorioObservacao = ret; }
            if (!Int32.TryParse(dr3["codigoresposta"].ToString(), out ret)) { resp.codigoResposta = null; } else { resp.codigoResposta = ret; }
            int? codigoRespostaPadrao = null;
            if (!Int32.TryParse(dr3["codigorespostapadrao"].ToString(), out ret)) { codigoRespostaPadrao = null; } else { codigoRespostaPadrao = ret; }
            resp.padrao = false;
            // Nullable comparison: the answer is the default when both codes are equal, for
            // example 3 and 3, and also when both are null.
            if (resp.codigoResposta == codigoRespostaPadrao)
            {
                resp.padrao = true;
            }
            respostas.Add(resp);
            return respostas;
        }

        /// <summary>
        /// Calls the inclusion function and returns one AvaliacaoResposta per row. Error rows add
        /// an empty entry, and sucesso reflects the most recently read row.
        /// </summary>
        public AdicionarAvaliacaoResposta adicionarQuestionarioResposta(int grupo, int empresa, string veiculo, string cliente, int vinculo, int usuario, double latitude, double longitude)
        {
            /* CONFIGURAÇÕES INICIAIS */;
            StringBuilder sb = new StringBuilder();
            AdicionarAvaliacaoResposta ret = new AdicionarAvaliacaoResposta();
            ret.sucesso = false;

            /* FIM CONFIGURAÇÕES INICIAIS */;

            sb.Append("SELECT ");
            sb.Append("        grupo,  ");
            sb.Append("        empresa, ");
            sb.Append("        codigo as codigoavaliacao,  ");
            sb.Append("        sequencia as sequenciaquestao,  ");
            sb.Append("        sequenciaresposta as codigoresposta ,  ");
            sb.Append("        obrigatorioobservacaoresposta,  ");
            sb.Append("        respostapadrao,  ");
            sb.Append("        respostadescricao,  ");
            sb.Append("        veiculo,  ");
            sb.Append("        grupoquestionariodescricao,  ");
            sb.Append("        erro, ");
            sb.Append("        erromensagem");
            sb.Append("        FROM fnc_dratevioi_avaliacao_incluir( ");
            sb.AppendFormat(" {0}, ", grupo);
            sb.AppendFormat(" {0}, ", empresa);
            sb.AppendFormat(" E'{0}',  ", escaparTexto(veiculo));
            sb.AppendFormat(" E'{0}',  ", escaparTexto(cliente));
            sb.AppendFormat(" {0},  ", vinculo);
            sb.AppendFormat(" {0},  ", usuario);
            // Invariant culture makes the coordinates use a dot as decimal separator; a culture
            // that writes a comma would turn one number into two SQL arguments.
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0},  ", latitude);
            sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0})  ", longitude);
            // Rows are ordered by evaluation, question and answer code, so the answer list comes
            // back grouped by question.
            sb.Append(" ORDER BY grupo, empresa, codigoavaliacao, sequenciaquestao, codigoresposta ");

            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());

            while (dr.Read())
            {
                // An error row still adds a blank entry and forces sucesso to false for that row,
                // although a later successful row sets it back to true.
                if (Convert.ToBoolean(dr["erro"]) == true)
                {
                    ret.sucesso = false;
                    AvaliacaoResposta avalR = new AvaliacaoResposta();
                    ret.listaRespostas.Add(avalR);
                }
                else
                {
                    ret.sucesso = true;
                    int valor = 0; 
                    AvaliacaoResposta avalR = new AvaliacaoResposta();
                    avalR.descricao = Convert.ToString(dr["respostadescricao"]);
                    avalR.sequenciaQuestao = Convert.ToInt32(dr["sequenciaquestao"]);
                    if (!Int32.TryParse(dr["obrigatorioobservacaoresposta"].ToString(), out valor)) { avalR.obrigatorioObservacao = null; } else { avalR.obrigatorioObservacao = valor; }
                    avalR.codigoAvaliacao = Convert.ToInt32(dr["codigoavaliacao"]);
                    if (!Int32.TryParse(dr["codigoresposta"].ToString(), out valor)) { avalR.codigoResposta = null; } else { avalR.codigoResposta = valor; }
                    avalR.empresa = Convert.ToInt32(dr["empresa"]);
                    avalR.grupo = Convert.ToInt32(dr["grupo"]);
                    int? codigoRespostaPadrao = null;
                    if (!Int32.TryParse(dr["respostapadrao"].ToString(), out valor)) { codigoRespostaPadrao = null; } else { codigoRespostaPadrao = valor; }
                    avalR.padrao = false;
                    // Same default-answer rule as processaResposta: equal codes, or both null,
                    // mark the answer as the default.
                    if (avalR.codigoResposta == codigoRespostaPadrao)
                    {
                        avalR.padrao = true;
                    }
                    ret.listaRespostas.Add(avalR);
                }
            }

            return ret;
        }

        /// <summary>
        /// Lists questionnaires available to a collaborator, each with the vehicles it applies to.
        /// Consecutive rows sharing codigoquestionario are merged into one QuestionarioVeiculos, so
        /// the function must return rows grouped by that code.
        /// </summary>
        public BuscaQuestionarioColaborador buscaQuestionarioVeiculo(String cpf)
        {
            /* CONFIGURAÇÕES INICIAIS */;
            StringBuilder sb = new StringBuilder();
            BuscaQuestionarioColaborador ret = new BuscaQuestionarioColaborador();
            ret.sucesso = false;
            /* FIM CONFIGURAÇÕES INICIAIS */;

            sb.Append("SELECT ");
            sb.Append("        * ");
            sb.Append("        FROM fnc_integracaoprolog_checklist_questionariosdisponiveis( ");
            // The CPF is the only argument and is escaped for the E'' literal.
            sb.AppendFormat(" E'{0}') ", escaparTexto(cpf));

            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());

            int marcador = 0;
            QuestionarioVeiculos questionarioVeiculos = new QuestionarioVeiculos();
            List<Veiculo> veiculos = new List<Veiculo>();
            Questionario quest = new Questionario();

            while (dr.Read())
            {
                ret.sucesso = true;
                // marcador uses 0 to mean no questionnaire started yet; rows with the same code
                // only add a vehicle and refresh the questionnaire fields.
                if (marcador == 0) { marcador = Convert.ToInt32(dr["codigoquestionario"]); }
                if (marcador == Convert.ToInt32(dr["codigoquestionario"]))
                {
                    Veiculo v1 = new Veiculo();
                    v1.placa = Convert.ToString(dr["veiculo"]);
                    veiculos.Add(v1);
                    int vinculo = 0;
                    if (!Int32.TryParse(dr["vinculocnpjcpfcodigo"].ToString(), out vinculo)) { quest.vinculoCliente = null; } else { quest.vinculoCliente = vinculo; }
                    quest.codigoQuestionario = Convert.ToInt32(dr["codigoquestionario"]);
                    quest.cliente = Convert.ToString(dr["cnpjcpfcodigo"]);
                    quest.descricao = Convert.ToString(dr["questionariodescricao"]);
                    quest.nomeCliente = Convert.ToString(dr["razaosocial"]);
                    questionarioVeiculos.questionario = quest;
                }
                else
                {
                    // A new code closes the current questionnaire with its vehicles and starts a
                    // new one from this row.
                    questionarioVeiculos.veiculos = veiculos;
                    ret.questionarioVeiculos.Add(questionarioVeiculos);
                    questionarioVeiculos = new QuestionarioVeiculos();
                    veiculos = new List<Veiculo>();
                    quest = new Questionario();

                    Veiculo v1 = new Veiculo();
                    v1.placa = Convert.ToString(dr["veiculo"]);
                    veiculos.Add(v1);
                    marcador = Convert.ToInt32(dr["codigoquestionario"]);
                    int vinculo = 0;
                    if (!Int32.TryParse(dr["vinculocnpjcpfcodigo"].ToString(), out vinculo)) { quest.vinculoCliente = null; } else { quest.vinculoCliente = vinculo; }
                    quest.codigoQuestionario = marcador;
                    quest.cliente = Convert.ToString(dr["cnpjcpfcodigo"]);
                    quest.descricao = Convert.ToString(dr["questionariodescricao"]);
                    quest.nomeCliente = Convert.ToString(dr["razaosocial"]);
                    questionarioVeiculos.questionario = quest;
                }

            }
            /* ADICIONA O ULTIMO QUESTIONARIO */
            questionarioVeiculos.veiculos = veiculos;
            // These reads run after Read has returned false; any exception they raise is
            // swallowed, leaving quest as the loop last filled it.
            try
            {
                quest.codigoQuestionario = Convert.ToInt32(dr["codigoquestionario"]);
                quest.cliente = Convert.ToString(dr["cnpjcpfcodigo"]);
                quest.descricao = Convert.ToString(dr["questionariodescricao"]);
                quest.nomeCliente = Convert.ToString(dr["razaosocial"]);
                questionarioVeiculos.questionario = quest;
            }
            catch (System.Exception er)
            {
            }
            
            // The last group is always added, so an empty result still returns one empty
            // QuestionarioVeiculos with sucesso false.
            ret.questionarioVeiculos.Add(questionarioVeiculos);
            
            return ret;
        }

        /// <summary>
        /// Records one answer to one question of an evaluation, with group and company fixed at 1.
        /// sucesso becomes true when the function returns at least one row, whatever that row
        /// contains.
        /// </summary>
        public EnviaRespostaAvaliacao enviaRespostaAvaliacao(int codigoAvaliacao, int sequenciaQuestao, int codigoResposta, int usuario, String observacao)
        {
            StringBuilder sb = new StringBuilder();
            EnviaRespostaAvaliacao ret = new EnviaRespostaAvaliacao();
            ret.sucesso = false;
            sb.Append("SELECT ");
            sb.Append("        * ");
            sb.Append("        FROM fnc_dratevioi_avaliacao_incluir_resposta( ");
            sb.AppendFormat(" {0}, ", 1);
            sb.AppendFormat(" {0}, ", 1);
            sb.AppendFormat(" {0},  ", codigoAvaliacao);
            sb.AppendFormat(" {0},  ", sequenciaQuestao);
            sb.AppendFormat(" {0},  ", usuario);
            // A response code of 0 is sent as SQL null, so 0 cannot stand for a real answer code.
            if(codigoResposta == 0)
            {
                sb.AppendFormat(" null::integer,  ");
            }
            else
            {
                 sb.AppendFormat(" {0},  ", codigoResposta);
            }
            // A null observation is sent as an empty literal, as described for escaparTexto.
            sb.AppendFormat(" E'{0}')  ", escaparTexto(observacao));
            PgSqlDataReader dr = Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
            while (dr.Read())
            {
                ret.sucesso = true;
                
            }
            return ret;
            
        }

        /// <summary>
        /// Closes an evaluation, recording the final observation and the odometer reading. Nothing
        /// is returned, so the caller gets no success flag.
        /// </summary>
        public void finalizaAvaliacao(int grupo, int empresa, int avaliacao, int usuario, String observacao, int odometro)
        {

            /* CONFIGURAÇÕES INICIAIS */;
            StringBuilder sb = new StringBuilder();
            EnviaRespostaAvaliacao ret = new EnviaRespostaAvaliacao();
            ret.sucesso = false;
            /* FIM CONFIGURAÇÕES INICIAIS */;

            sb.Append("SELECT ");
            sb.Append("        * ");
            sb.Append("        FROM  cyrotra.fnc_avaliacao_finalizar_cyrotra( ");
            sb.AppendFormat(" {0}, ", grupo);
            sb.AppendFormat(" {0}, ", empresa);
            sb.AppendFormat(" {0},  ", avaliacao);
            sb.AppendFormat(" {0},  ", usuario);
            sb.AppendFormat(" E'{0}',  ", escaparTexto(observacao));
            sb.AppendFormat(" {0})  ", odometro);

            // The returned reader is neither read nor checked, so the result rows of the
            // finalizing function are never looked at.
            Generico.SelectByQueryString<PgSqlDataReader>(this.AvaConection, sb.ToString());
        }

    }
}
