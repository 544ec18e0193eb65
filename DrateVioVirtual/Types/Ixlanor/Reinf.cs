using System;

namespace DrateVio.Virtual.Types.Ixlanor
{
    /// <summary>
    /// Declaração da EFD-Reinf; TipoAmbiente 1 = produção, 2 = homologação
    /// </summary>
    public class Reinf_Declaracao
    {
        public long idReinfDeclaracao { get; set; }
        public int TipoAmbiente { get; set; }
    }

    /// <summary>
    /// Evento de uma declaração (TipoEvento "R-1000", "R-2010", ...); SituacaoEvento 1 = R-2099 aceito, 2 = erro, 3 = aceito
    /// </summary>
    public class Reinf_Declaracao_Evento
    {
        public long idReinfDeclaracaoEvento { get; set; }
        public string idEvento { get; set; }
        public string TipoEvento { get; set; }
        public int TipoAmbiente { get; set; }
        public string procEmi { get; set; }
        public string verproc { get; set; }
        public string Tpinsc { get; set; }
        public string nrinscContribuinte { get; set; }
        public string indretif { get; set; }
        public string nrReciboretif { get; set; }
        public string perapur { get; set; }
        public string nrReciboEvento { get; set; }
        public int SituacaoEvento { get; set; }
    }

    /// <summary>
    /// R-1000: informações do contribuinte; Operacao "I" inclusão, "A" alteração, "E" exclusão
    /// </summary>
    public class Reinf_Declaracao_Evento_R1000
    {
        public string Operacao { get; set; }
        public string perinivalid { get; set; }
        public string perFimvalid { get; set; }
        public string ClassificacaoTributaria { get; set; }
        public string indEscrituracao { get; set; }
        public string indDesoneracao { get; set; }
        public string indAcordoIsenMulta { get; set; }
        public int? Situacaopj { get; set; }
        public string Nomectt { get; set; }
        public string Cpfctt { get; set; }
        public string FoneFixoctt { get; set; }
        public string Fonecelctt { get; set; }
        public string Emailctt { get; set; }
    }

    /// <summary>
    /// R-2010: serviços tomados com cessão de mão de obra
    /// </summary>
    public class Reinf_Declaracao_Evento_R2010 : Reinf_Totais
    {
        public string Tpinscestab { get; set; }
        public string nrinscestab { get; set; }
        public string indObra { get; set; }
        public string CnpjPrestador { get; set; }
        public string indcprb { get; set; }
    }

    /// <summary>
    /// R-2020: serviços prestados com cessão de mão de obra
    /// </summary>
    public class Reinf_Declaracao_Evento_R2020 : Reinf_Totais
    {
        public string TpinscestabPrest { get; set; }
        public string nrinscestabPrest { get; set; }
        public string TpinscTomador { get; set; }
        public string nrinscTomador { get; set; }
        public string indObra { get; set; }
    }

    /// <summary>
    /// Totais de retenção dos eventos R-2010 e R-2020
    /// </summary>
    public abstract class Reinf_Totais
    {
        public decimal? vlrTotalBruto { get; set; }
        public decimal? vlrTotalBaseret { get; set; }
        public decimal? vlrTotalRetPrinc { get; set; }
        public decimal? vlrTotalretadic { get; set; }
        public decimal? vlrTotalNRetPrinc { get; set; }
        public decimal? vlrTotalnretadic { get; set; }
    }

    /// <summary>
    /// R-2060: contribuição previdenciária sobre a receita bruta (CPRB)
    /// </summary>
    public class Reinf_Declaracao_Evento_R2060
    {
        public int? Tpinscestab { get; set; }
        public string nrinscestab { get; set; }
        public decimal? vlrRecBrutaTotal { get; set; }
        public decimal? vlrcpapurTotal { get; set; }
        public decimal? vlrcprbsuspTotal { get; set; }
    }

    /// <summary>
    /// R-2099: fechamento dos eventos do período (indicadores "S"/"N")
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099
    {
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public string Cpfresp { get; set; }
        public string Email { get; set; }
        public string nmresp { get; set; }
        public string Telefone { get; set; }
        public string ComSemmovto { get; set; }
        public string evtServtm { get; set; }
        public string evtServpr { get; set; }
        public string evtAssDespRec { get; set; }
        public string evtAssDespRep { get; set; }
        public string evtComprod { get; set; }
        public string evtcprb { get; set; }
        public string evtPgtos { get; set; }
    }

    /// <summary>
    /// R-9000: exclusão do evento de recibo nrRecevt
    /// </summary>
    public class Reinf_Declaracao_Evento_R9000
    {
        public string nrRecevt { get; set; }
        public string perapur { get; set; }
        public string TpEvento { get; set; }
    }

    /// <summary>
    /// Nota fiscal de serviço de um evento R-2010/R-2020
    /// </summary>
    public class Reinf_Declaracao_Evento_NFs
    {
        public long idReinfDeclaracaoEventoNFs { get; set; }
        public string Seriedocto { get; set; }
        public string numdocto { get; set; }
        public DateTime? DtEmissaoNF { get; set; }
        public decimal? vlrBruto { get; set; }
        public string Obs { get; set; }
    }

    /// <summary>
    /// Tipo de serviço de uma nota fiscal
    /// </summary>
    public class Reinf_Declaracao_Evento_NFs_TipoServico
    {
        public string TipoServico { get; set; }
        public decimal? vlrBaseret { get; set; }
        public decimal? vlrRetencao { get; set; }
        public decimal? vlrretsub { get; set; }
        public decimal? vlrNRetPrinc { get; set; }
        public decimal? vlrServicos15 { get; set; }
        public decimal? vlrServicos20 { get; set; }
        public decimal? vlrServicos25 { get; set; }
        public decimal? vlrAdicional { get; set; }
        public decimal? vlrnretadic { get; set; }
    }

    /// <summary>
    /// Atividade econômica de um evento R-2060
    /// </summary>
    public class Reinf_Declaracao_Evento_Atividade_Economica
    {
        public long idReinfDeclaracaoEventoAtividade { get; set; }
        public string codAtividadeEconomica { get; set; }
        public decimal? vlrRecbrutaAtividade { get; set; }
        public decimal? vlrexcRecbruta { get; set; }
        public decimal? vlradicRecbruta { get; set; }
        public decimal? vlrbccprb { get; set; }
        public decimal? vlrCPRBapur { get; set; }
    }

    /// <summary>
    /// Ajuste da CPRB de uma atividade econômica
    /// </summary>
    public class Reinf_Declaracao_Evento_Ajuste
    {
        public int? TpAjuste { get; set; }
        public int? codAjuste { get; set; }
        public string DescAjuste { get; set; }
        public DateTime? DtAjuste { get; set; }
        public decimal? vlrAjuste { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: comercialização da produção
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcoml
    {
        public long idReinfDeclaracaoEventoR2099RComl { get; set; }
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public string crComl { get; set; }
        public decimal vlrcrComl { get; set; }
        public decimal vlrcrComlsusp { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: CPRB
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rcprb
    {
        public long idReinfDeclaracaoEventoR2099RCprb { get; set; }
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public string crcprb { get; set; }
        public decimal vlrcrcprb { get; set; }
        public decimal vlrcrcprbsusp { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: serviços prestados, por tomador
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rprest
    {
        public long idReinfDeclaracaoEventoR2099RPrest { get; set; }
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public int TpinscTomador { get; set; }
        public string nrinscTomador { get; set; }
        public decimal vlrTotalBaseret { get; set; }
        public decimal vlrTotalRetPrinc { get; set; }
        public decimal vlrTotalretadic { get; set; }
        public decimal vlrTotalNRetPrinc { get; set; }
        public decimal vlrTotalnretadic { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: recursos repassados a associação desportiva
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rrecrepad
    {
        public long idReinfDeclaracaoEventoR2099RRecRepAD { get; set; }
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public string CnpjAssocDesp { get; set; }
        public string crRecrepad { get; set; }
        public decimal vlrcrRecrepad { get; set; }
        public decimal vlrcrRecrepadsusp { get; set; }
        public decimal vlrTotalrep { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: serviços tomados, por prestador
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom
    {
        public long idReinfDeclaracaoEventoR2099RTom { get; set; }
        public long idReinfDeclaracaoEventoR2099 { get; set; }
        public string CnpjPrestador { get; set; }
        public decimal vlrTotalBaseret { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Totais do fechamento: código de receita dos serviços tomados de um prestador
    /// </summary>
    public class Reinf_Declaracao_Evento_R2099_Sumario_Rtom_Info
    {
        public long idReinfDeclaracaoEventoR2099RTomInfo { get; set; }
        public long idReinfDeclaracaoEventoR2099RTom { get; set; }
        public string CRTom { get; set; }
        public decimal vlrCRTom { get; set; }
        public decimal vlrCRTomsusp { get; set; }
        public DateTime DtInc { get; set; }
    }

    /// <summary>
    /// Dados da software house informados à EFD-Reinf
    /// </summary>
    public class Aboutjetclass
    {
        public string CnpjSoftwareHouseReinf { get; set; }
        public string RazaoSocialShReinf { get; set; }
        public string NomeContatoShReinf { get; set; }
        public string TelefoneContatoShReinf { get; set; }
        public string EmailContatoShReinf { get; set; }
    }
}
