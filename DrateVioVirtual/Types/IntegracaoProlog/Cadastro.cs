/*
 * Holds vehicle registry results: the vehicle types, the plates of one type, the active vehicles
 * with their type, the tires mounted on a vehicle, and the integration user code. Each result
 * pairs a sucesso flag with its payload. VeiculosAtivos and PneusVeiculo create their lists in the
 * constructor, so a new instance has an empty list instead of null. TiposVeiculo and VeiculoTipo
 * leave their lists null until they are set.
 */
using System.Collections.Generic;

namespace DrateVio.Virtual.Types.IntegracaoProlog.Cadastro
{
    /// <summary>
    /// Tipos de veículo
    /// </summary>
    public class TiposVeiculo
    {
        public bool sucesso { get; set; }
        public List<TipoVeiculo> tiposVeiculo { get; set; }

        /// <summary>
        /// Nested type that is also used by Veiculo below and by the inspection filter result.
        /// </summary>
        public class TipoVeiculo
        {
            public string codigo { get; set; }
            public string nome { get; set; }
        }
    }

    /// <summary>
    /// Placas dos veículos de um tipo
    /// </summary>
    public class VeiculoTipo
    {
        public bool sucesso { get; set; }
        /// <summary>
        /// Plates only, as plain strings with no other vehicle data.
        /// </summary>
        public List<string> veiculos { get; set; }
    }

    /// <summary>
    /// Veículos ativos
    /// </summary>
    public class VeiculosAtivos
    {
        public bool sucesso { get; set; }
        public List<Veiculo> ListaVeiculos { get; set; }

        public VeiculosAtivos()
        {
            ListaVeiculos = new List<Veiculo>();
        }
    }

    public class Veiculo
    {
        public string placa { get; set; }
        public int marcador { get; set; }
        /// <summary>
        /// Kept as a string and not a DateTime, so no parsing happens here.
        /// </summary>
        public string dtUltimaAfericao { get; set; }
        public string modelo { get; set; }
        public int quantidadePneu { get; set; }
        public TiposVeiculo.TipoVeiculo tipoVeiculo { get; set; }
    }

    /// <summary>
    /// Pneus montados em um veículo
    /// </summary>
    public class PneusVeiculo
    {
        public bool sucesso { get; set; }
        public List<Pneu> Pneus { get; set; }

        public PneusVeiculo()
        {
            Pneus = new List<Pneu>();
        }
    }

    public class Pneu
    {
        public string numeroFogo { get; set; }
        public string posicao { get; set; }
        /// <summary>
        /// Four groove readings as doubles, one per groove of the tire.
        /// </summary>
        public double sulco1 { get; set; }
        public double sulco2 { get; set; }
        public double sulco3 { get; set; }
        public double sulco4 { get; set; }
        public int vidaPneu { get; set; }
        public int pressaoRecomendada { get; set; }
    }

    /// <summary>
    /// Código do usuário da integração
    /// </summary>
    public class UsuarioIntegracao
    {
        public bool sucesso { get; set; }
        public int codigo { get; set; }
    }
}
