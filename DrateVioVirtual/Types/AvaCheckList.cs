using System.Collections.Generic;
using DrateVio.Virtual.Types.IntegracaoProlog.Checklist;

namespace DrateVio.Virtual.Types.AvaMobile.AvaCheckList
{
    /// <summary>
    /// Resposta de uma questão da avaliação enviada pelo aplicativo (codigoResposta 0: sem resposta)
    /// </summary>
    public class ItemAvaliacaoResponder
    {
        public int codigoAvaliacao { get; set; }
        public int sequenciaQuestao { get; set; }
        public int codigoResposta { get; set; }
        public int usuario { get; set; }
        public string observacao { get; set; }
    }

    /// <summary>
    /// Questões e alternativas da avaliação aberta (retorno de falha)
    /// </summary>
    public class RetornoAdicionarAvaliacaoQuestao
    {
        public bool sucesso { get; set; }
    }

    /// <summary>
    /// Alternativas de resposta da avaliação aberta (retorno de falha)
    /// </summary>
    public class RetornoAdicionarAvaliacaoResposta
    {
        public bool sucesso { get; set; }
    }

    /// <summary>
    /// Questionários que valem para o veículo, com o cliente de cada um
    /// </summary>
    public class RetornoBuscaQuestionarioVeiculo
    {
        public bool sucesso { get; set; }
        public List<Questionario> questionarios { get; set; }
    }

    /// <summary>
    /// Retorno da gravação de respostas e da finalização da avaliação
    /// </summary>
    public class RetornoEnviaRespostaAvaliacao
    {
        public bool sucesso { get; set; }
    }
}
