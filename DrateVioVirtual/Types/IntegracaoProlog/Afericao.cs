/*
 * Carries the data of vehicle tire inspections: the result of creating an inspection header, the
 * measurement of one tire, the result of saving that measurement, and the inspections found by a
 * filter together with their collaborator and tires. Each result type pairs a sucesso flag with
 * its payload. The filter result reuses the vehicle type class nested in the Cadastro namespace,
 * so changing that class changes this shape as well.
 */
using System.Collections.Generic;

namespace DrateVio.Virtual.Types.IntegracaoProlog.Afericao
{
    /// <summary>
    /// Retorno da inclusão do registro (cabeçalho) de uma aferição
    /// </summary>
    public class IncluirRegistroVeiculo
    {
        public bool sucesso { get; set; }
        /// <summary>
        /// Number given to the inspection record that the call created.
        /// </summary>
        public int sequenciaRegistro { get; set; }
        public string mensagem { get; set; }
    }

    /// <summary>
    /// Aferições encontradas pelo filtro
    /// </summary>
    public class AfericoesFiltro
    {
        public bool sucesso { get; set; }
        public List<AfericaoFiltro> afericoes { get; set; }

        public class AfericaoFiltro
        {
            public int codigoAfericao { get; set; }
            /// <summary>
            /// The date stays a string here, so nothing in these types parses or checks its format.
            /// </summary>
            public string dataRealizacao { get; set; }
            public string placa { get; set; }
            public int odometro { get; set; }
            /// <summary>
            /// Same nested type as in the vehicle type list, so codigo and nome come through
            /// unchanged.
            /// </summary>
            public Cadastro.TiposVeiculo.TipoVeiculo tipoVeiculo { get; set; }
            public Colaborador colaborador { get; set; }
            public List<PneuFiltro> pneus { get; set; }
        }

        public class Colaborador
        {
            public string cpf { get; set; }
            public string nome { get; set; }
        }

        public class PneuFiltro
        {
            public string numeroFogo { get; set; }
            public string posicao { get; set; }
            public int pressao { get; set; }
            public int pressaoRecomendada { get; set; }
            /// <summary>
            /// Groove depths of the filtered tire; MedidaPneu carries the same four values under
            /// its triangulo1 names.
            /// </summary>
            public double trianguloPrimeiroSulco { get; set; }
            public double trianguloSegundoSulco { get; set; }
            public double trianguloTerceiroSulco { get; set; }
            public double trianguloQuartoSulco { get; set; }
        }
    }

    /// <summary>
    /// Medida de um pneu (sulcos em mm e calibragem)
    /// </summary>
    public class MedidaPneu
    {
        public string numeroFogoPneu { get; set; }
        public double triangulo1PrimeiroSulco { get; set; }
        public double triangulo1SegundoSulco { get; set; }
        public double triangulo1TerceiroSulco { get; set; }
        public double triangulo1QuartoSulco { get; set; }
        /// <summary>
        /// An int like pressao in PneuFiltro, so fractional pressures cannot be held.
        /// </summary>
        public int calibragem { get; set; }
    }

    /// <summary>
    /// Retorno da inclusão da medida de um pneu
    /// </summary>
    public class IncluirMedidaVeiculo
    {
        public bool sucesso { get; set; }
    }
}
