using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaJornada
{
    public class RetornoSincronizar
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
    }

    /// <summary>
    /// Resultado do login do motorista: encontrado = CPF cadastrado como motorista; sucesso = senha confere
    /// </summary>
    public class RetornoVerificarLogin : RetornoSincronizar
    {
        public bool encontrado { get; set; }
        public string nome { get; set; }
        public int grupo { get; set; }
        public int empresa { get; set; }
    }

    public class Veiculo
    {
        public int grupo { get; set; }
        public int empresa { get; set; }
        public string placa { get; set; }
        public string modelo { get; set; }
    }

    public class RetornoRetornarVeiculo : RetornoSincronizar
    {
        public bool encontrado { get; set; }
        public Veiculo veiculo { get; set; }
    }

    /// <summary>
    /// Nome exibido no botão do aplicativo para um tipo de jornada
    /// </summary>
    public class Botao
    {
        public int tipoJornada { get; set; }
        public string descricao { get; set; }
    }

    public class RetornoVerificarNomenclaturaBotoes : RetornoSincronizar
    {
        public List<Botao> botoes { get; set; }
    }
}
