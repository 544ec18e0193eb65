/*
 * Describes checklist data in several shapes. It covers completed checklists found by a filter,
 * with the collaborator and, for each question, the answer and its alternatives. It also holds a
 * daily overview of vehicles with critical items and evaluations, the questions and answers of a
 * questionnaire for each vehicle, the questionnaires open to a collaborator with their vehicles,
 * and the results of adding an evaluation and sending an answer. Only AdicionarAvaliacaoResposta
 * and BuscaQuestionarioColaborador create their lists in the constructor, so the other list
 * properties stay null until set.
 */
using System.Collections.Generic;

namespace DrateVio.Virtual.Types.IntegracaoProlog.Checklist
{
    /// <summary>
    /// Checklists (avaliações) realizados, com as questões e respostas quando de um só checklist
    /// </summary>
    public class ChecklistsFiltro
    {
        public bool sucesso { get; set; }
        public List<ChecklistFiltro> checklists { get; set; }

        /// <summary>
        /// One completed checklist, with the counts of answers marked ok and not ok kept as
        /// separate fields.
        /// </summary>
        public class ChecklistFiltro
        {
            public int codigoChecklist { get; set; }
            public int codigoQuestionario { get; set; }
            /// <summary>
            /// Date, time and duration are strings, so any format sent is kept as is.
            /// </summary>
            public string dataHoraRealizacao { get; set; }
            public int odometro { get; set; }
            public string placa { get; set; }
            public int quantidadeRespostasNaoOk { get; set; }
            public int quantidadeRespostasOk { get; set; }
            public string tempoRealizacao { get; set; }
            public string tipo { get; set; }
            public Colaborador colaborador { get; set; }
            public AvaliacaoFiltro avaliacao { get; set; }
        }

        /// <summary>
        /// Has the same fields as the collaborator in the inspection filter, but it is a separate
        /// type with no conversion between the two.
        /// </summary>
        public class Colaborador
        {
            public string nome { get; set; }
            public string cpf { get; set; }
        }

        public class AvaliacaoFiltro
        {
            public List<QuestaoFiltro> questoes { get; set; }
        }

        public class QuestaoFiltro
        {
            public string descricao { get; set; }
            public string complemento { get; set; }
            public RespostaFiltro resposta { get; set; }
        }

        public class RespostaFiltro
        {
            public string observacao { get; set; }
            /// <summary>
            /// Every alternative of the question is listed, and selecionada marks the chosen ones.
            /// Nothing here limits how many are marked true.
            /// </summary>
            public List<AlternativaFiltro> alternativas { get; set; }
        }

        public class AlternativaFiltro
        {
            public string descricao { get; set; }
            public bool selecionada { get; set; }
        }
    }

    /// <summary>
    /// Farol dos veículos: por dia, os itens críticos e as avaliações de cada veículo
    /// </summary>
    public class FarolChecklist
    {
        public List<FarolDia> farolDia { get; set; }
        public bool sucesso { get; set; }

        /// <summary>
        /// One day of the overview. The date is a string, and the vehicles of that day sit in a
        /// list.
        /// </summary>
        public class FarolDia
        {
            public string data { get; set; }
            public List<VeiculoChecklist> veiculosChecklist { get; set; }

            /// <summary>
            /// Holds both text summaries, descItemCritico and descAvaliacoes, and the detailed
            /// lists of critical items and evaluations. Nothing here keeps the two in step.
            /// </summary>
            public class VeiculoChecklist
            {
                public string data { get; set; }
                public string placa { get; set; }
                public string descItemCritico { get; set; }
                public string descAvaliacoes { get; set; }
                public List<ItemCritico> itensCriticos { get; set; }
                public List<Avaliacao> avaliacoes { get; set; }
            }

            public class ItemCritico
            {
                public string descricao { get; set; }
                public string data { get; set; }
            }

            /// <summary>
            /// Evaluation done on the vehicle that day. codigo is an int and usuario is a name
            /// string, not a code.
            /// </summary>
            public class Avaliacao
            {
                public int codigo { get; set; }
                public string data { get; set; }
                public string tipo { get; set; }
                public string usuario { get; set; }
            }
        }
    }

    /// <summary>
    /// Cliente e vínculo do questionário do veículo
    /// </summary>
    public class AdicionarAvaliacaoCliente
    {
        public string cnpjCpfCodigo { get; set; }
        /// <summary>
        /// Nullable, matching vinculoCliente in Questionario, so a questionnaire may have no client
        /// link.
        /// </summary>
        public int? vinculo { get; set; }
    }

    /// <summary>
    /// Questões e alternativas da avaliação, por veículo
    /// </summary>
    public class PerguntasAlternativasQuestionario
    {
        public bool sucesso { get; set; }
        public List<VeiculoQuestao> veiculoQuestoes { get; set; }
    }

    public class VeiculoQuestao
    {
        public Veiculo veiculo { get; set; }
        public List<Questao> questoes { get; set; }
    }

    /// <summary>
    /// Not the same as Cadastro.Veiculo: here tipoVeiculo is an int code, and there is no model,
    /// tire count or date of the last inspection.
    /// </summary>
    public class Veiculo
    {
        public string placa { get; set; }
        public int tipoVeiculo { get; set; }
        public int marcador { get; set; }
    }

    public class Questao
    {
        public int codigoAvaliacao { get; set; }
        public string descricao { get; set; }
        public string agrupamento { get; set; }
        public string complemento { get; set; }
        /// <summary>
        /// Yes/no requirements are stored as int flags here and not as bool.
        /// </summary>
        public int obrigatorioImagem { get; set; }
        public int obrigatorioObservacao { get; set; }
        public int sequenciaQuestao { get; set; }
        /// <summary>
        /// The answer type is an int code. No enum in these files gives its values.
        /// </summary>
        public int tipoResposta { get; set; }
        public List<Resposta> respostas { get; set; }
    }

    public class Resposta
    {
        public string descricao { get; set; }
        /// <summary>
        /// Unlike in Questao, this flag is a nullable int, so an answer may leave it unset.
        /// </summary>
        public int? obrigatorioObservacao { get; set; }
        public int? codigoResposta { get; set; }
        /// <summary>
        /// Marks the answer that is preselected by default.
        /// </summary>
        public bool padrao { get; set; }
    }

    /// <summary>
    /// Alternativas de resposta da avaliação incluída
    /// </summary>
    public class AdicionarAvaliacaoResposta
    {
        public bool sucesso { get; set; }
        public List<AvaliacaoResposta> listaRespostas { get; set; }

        public AdicionarAvaliacaoResposta()
        {
            listaRespostas = new List<AvaliacaoResposta>();
        }
    }

    /// <summary>
    /// Flattens the fields of Questao and Resposta into a single row and adds empresa and grupo, so
    /// one entry holds one answer of one question.
    /// </summary>
    public class AvaliacaoResposta
    {
        public string descricao { get; set; }
        public int sequenciaQuestao { get; set; }
        public int? obrigatorioObservacao { get; set; }
        public int codigoAvaliacao { get; set; }
        public int? codigoResposta { get; set; }
        public int empresa { get; set; }
        public int grupo { get; set; }
        public bool padrao { get; set; }
    }

    /// <summary>
    /// Questionários disponíveis ao colaborador, cada um com os seus veículos
    /// </summary>
    public class BuscaQuestionarioColaborador
    {
        public bool sucesso { get; set; }
        public List<QuestionarioVeiculos> questionarioVeiculos { get; set; }

        /// <summary>
        /// Starts with an empty list, so a collaborator with no questionnaires gets an empty list
        /// instead of null.
        /// </summary>
        public BuscaQuestionarioColaborador()
        {
            questionarioVeiculos = new List<QuestionarioVeiculos>();
        }
    }

    public class QuestionarioVeiculos
    {
        public Questionario questionario { get; set; }
        /// <summary>
        /// Uses the Veiculo type from this namespace, where the vehicle type is an int.
        /// </summary>
        public List<Veiculo> veiculos { get; set; }
    }

    public class Questionario
    {
        public int? vinculoCliente { get; set; }
        public int codigoQuestionario { get; set; }
        public string cliente { get; set; }
        public string descricao { get; set; }
        public string nomeCliente { get; set; }
    }

    /// <summary>
    /// Retorno do envio de uma resposta
    /// </summary>
    public class EnviaRespostaAvaliacao
    {
        /// <summary>
        /// Carries only the outcome flag, with no message or id of the stored answer.
        /// </summary>
        public bool sucesso { get; set; }
    }
}
