using System;
using System.Collections.Generic;
using DrateVio.Virtual.Types.PEF.Enums;

namespace DrateVio.Virtual.Types.PEF
{
    /// <summary>
    /// Contrato de frete (pagamento eletrônico de frete) com as partes, o veículo, os documentos e as parcelas
    /// </summary>
    public class PEF
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public long SequenciaPEF { get; set; }
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public string Contratado { get; set; }
        public string NomeContratado { get; set; }
        public string RNTRC { get; set; }
        public string Motorista { get; set; }
        public string NomeMotorista { get; set; }
        public string Placa { get; set; }
        public string CategoriaVeiculo { get; set; }
        public int? Trajeto { get; set; }
        public decimal ValorFrete { get; set; }
        /// <summary>
        /// Forma de pagamento do vale-pedágio (2 = calculado pela administradora)
        /// </summary>
        public int formapagamentovalepedagio { get; set; }
        public bool Agregado { get; set; }
        public List<string> Documentos { get; set; }
        public List<ParcelaPEF> Parcelas { get; set; }
    }

    /// <summary>
    /// Parcela (conta a pagar) de um contrato de frete
    /// </summary>
    public class ParcelaPEF
    {
        public int Filial { get; set; }
        public int Unidade { get; set; }
        public int SequenciaContaAPagar { get; set; }
        public decimal Valor { get; set; }
        public DateTime? Vencimento { get; set; }
    }

    /// <summary>
    /// Identificação do contrato de frete passada ao processamento do retorno
    /// </summary>
    public class ArgumentContainter
    {
        public int Grupo { get; set; }
        public int Empresa { get; set; }
        public long SequenciaPEF { get; set; }
        public string MotivoCancelamento { get; set; }

        public ArgumentContainter(int pGrupo, int pEmpresa, long pSequenciaPEF) : this(pGrupo, pEmpresa, pSequenciaPEF, null) { }

        public ArgumentContainter(int pGrupo, int pEmpresa, long pSequenciaPEF, string pMotivoCancelamento)
        {
            Grupo = pGrupo;
            Empresa = pEmpresa;
            SequenciaPEF = pSequenciaPEF;
            MotivoCancelamento = pMotivoCancelamento;
        }
    }

    /// <summary>
    /// Mensagem devolvida pela administradora (código "0" = sucesso)
    /// </summary>
    public class MensagemRetorno
    {
        public string CodigoErroAdministradora { get; set; }
        public string Descricao { get; set; }
    }

    /// <summary>
    /// Resultado das operações de contrato, viagem, parcela e pedágio
    /// </summary>
    public class RetornoWSDrateVio
    {
        public int GrupoPEF { get; set; }
        public int EmpresaPEF { get; set; }
        public long SequenciaPEF { get; set; }
        public int GrupoParcela { get; set; }
        public int EmpresaParcela { get; set; }
        public int FilialParcela { get; set; }
        public int UnidadeParcela { get; set; }
        public int SequenciaParcela { get; set; }
        public SituacaoEnvio SituacaoEnvio { get; set; }
        public string MensagemCompleta { get; set; }
        /// <summary>
        /// Situação interna; -1 enquanto nenhuma situação foi obtida
        /// </summary>
        public int CodigoSituacaoDrateVio { get; set; }
        public string CodigoSituacaoAdministradora { get; set; }
        public string NumeroCIOT { get; set; }
        public string IdViagemAdministradora { get; set; }
        public DateTime? DataPagamentoParcela { get; set; }
        public string ValorPedagio { get; set; }

        /// <param name="pSemSituacao">true: começa sem situação interna (-1), ainda não enviado</param>
        public RetornoWSDrateVio(bool pSemSituacao)
        {
            CodigoSituacaoDrateVio = pSemSituacao ? -1 : 0;
            SituacaoEnvio = SituacaoEnvio.NaoEnviado;
        }

        public RetornoWSDrateVio(ArgumentContainter pParametros) : this(true)
        {
            GrupoPEF = pParametros.Grupo;
            EmpresaPEF = pParametros.Empresa;
            SequenciaPEF = pParametros.SequenciaPEF;
        }
    }

    /// <summary>
    /// Resultado das consultas de pedágio, rota e RNTRC
    /// </summary>
    public class RetornoWSRoterizacao
    {
        public string MensagemCompleta { get; set; }
        public string CodigoMensagemAdministradora { get; set; }
        public string PedagioValor { get; set; }
        public string AnttNome { get; set; }
        public string AnttRntrcSituacao { get; set; }
        public string AnttRntrcValidade { get; set; }
        public string AnttRntrcTipo { get; set; }
        public string AnttRntrcEquiparadoTac { get; set; }
        public string RotaID { get; set; }
        public bool Erro { get; set; }
    }

    /// <summary>
    /// Resultado das consultas e adesões de tag de pedágio
    /// </summary>
    public class RetornoWSTag
    {
        public string MensagemCompleta { get; set; }
        public string CodigoMensagemAdministradora { get; set; }
        public string FavorecidoNome { get; set; }
        public string FavorecidoDocumentoNumero { get; set; }
        public string Tag { get; set; }
        public bool Erro { get; set; }
    }
}

namespace DrateVio.Virtual.Types.PEF.Enums
{
    public enum Adiministradora
    {
        GPSPamcary = 1
    }

    public enum TipoProcessamento
    {
        Inclusao = 1,
        Alteracao = 2,
        Cancelamento = 3,
        Consulta = 4,
        Encerramento = 5,
        AlteracaoParcela = 6,
        ConsultarStatusParcela = 7,
        PagamentoParcela = 8
    }

    public enum SituacaoEnvio
    {
        NaoEnviado = 0,
        Sucesso = 1,
        Falha = 2
    }
}

namespace DrateVio.Virtual.Types.PEF.Exceptions
{
    /// <summary>
    /// Recusa da administradora, com as mensagens que ela devolveu
    /// </summary>
    public class RetornoAdmistradoraException : Exception
    {
        public List<MensagemRetorno> MensagensRetorno { get; private set; }

        public RetornoAdmistradoraException(string pMensagem, List<MensagemRetorno> pMensagens) : base(pMensagem)
        {
            MensagensRetorno = pMensagens;
        }
    }
}
