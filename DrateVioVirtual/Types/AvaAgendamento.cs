using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaMobile
{
    /// <summary>
    /// Solicitação de folga gravada: a sequência que a identifica
    /// </summary>
    public class RetornoInserirFolga
    {
        public int sequencia { get; set; }
    }

    /// <summary>
    /// Situação de um agendamento (1 pendente, 2 aprovado, 3 recusado, 4 cancelado, 5 não encontrado)
    /// </summary>
    public class RetornoSincronizarStatus
    {
        public bool encontrado { get; set; }
        public int status { get; set; }
    }

    /// <summary>
    /// Agendamento de oficina gravado: suas chaves
    /// </summary>
    public class RetornoInserirOficina
    {
        public int filial { get; set; }
        public int unidade { get; set; }
        public int diferenciador { get; set; }
        public int numero { get; set; }
    }
}

namespace DrateVio.Virtual.Types.AvaMobile.AvaAgendamento
{
    /// <summary>
    /// Agendamento de oficina enviado pelo aplicativo (data no formato dd/MM/yyyy HH:mm)
    /// </summary>
    public class InserirOficina
    {
        public int pGrupo { get; set; }
        public int pEmpresa { get; set; }
        public int pFilial { get; set; }
        public int pUnidade { get; set; }
        public string pVeiculo { get; set; }
        public string pMotorista { get; set; }
        public string pDataAgendamento { get; set; }
        public string pObservacao { get; set; }
    }

    public class OficinaCentral : RetornoInserirOficina
    {
        public string dataAgendamento { get; set; }
        public string observacao { get; set; }
        public int status { get; set; }
    }

    /// <summary>
    /// Agendamentos de oficina incluídos pela central para o veículo
    /// </summary>
    public class RetornoOficinaCentral
    {
        public List<OficinaCentral> agendamentos { get; set; }
    }

    public class FolgaCentral
    {
        public int sequencia { get; set; }
        public string dataInicio { get; set; }
        public string dataFim { get; set; }
        public string observacao { get; set; }
        public int status { get; set; }
    }

    /// <summary>
    /// Folgas incluídas pela central para o motorista
    /// </summary>
    public class RetornoFolgaCentral
    {
        public List<FolgaCentral> folgas { get; set; }
    }
}
