using System;

namespace DrateVio.Virtual.Types
{
    /// <summary>
    /// Tipo de integração com administradoras externas
    /// </summary>
    public enum TipoIntegracao
    {
        PEF = 1
    }

    /// <summary>
    /// Situação de um pagamento eletrônico de frete a gravar; campos nulos mantêm o valor gravado
    /// </summary>
    public class PagamentoEletronicoFrete
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public long Sequencia { get; set; }
        public string SituacaoAdministradora { get; set; }
        public int SituacaoInterno { get; set; }
        public string NumeroCIOT { get; set; }
        public string IDViagemAdministradora { get; set; }
        public DateTime? DtAlt { get; set; }
        public DateTime? DtEncerramento { get; set; }
    }
}
