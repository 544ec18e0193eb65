// Classes dos esquemas (XSD) da EFD-Reinf v1_03_02, no estilo do xsd.exe (/n:DrateVio.Virtual.Services.EFDReinf.<esquema>),
// só com os elementos que o serviço EFDReinf usa.
using System;
using System.Xml;
using System.Xml.Serialization;

namespace DrateVio.Virtual.Services.EFDReinf.EnvioLoteEventos
{
    /// <summary>
    /// Lote de eventos enviado
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// Every XmlType and XmlRoot in this namespace reads this constant, so all elements of the
        /// sent lot, nested ones included, are written in it; changing the value moves every
        /// element at once.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/envioLoteEventos/v1_03_02";
        /// <summary>
        /// When null, the serializer writes no loteEventos element, leaving an empty Reinf root.
        /// </summary>
        public ReinfLoteEventos loteEventos;
    }

    /// <summary>
    /// Wrapper for the loteEventos element; it carries nothing besides the list of events.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfLoteEventos
    {
        /// <summary>
        /// XmlElement on an array writes each item as a sibling evento element with no extra
        /// wrapper; a null or empty array writes no evento at all.
        /// </summary>
        [XmlElement("evento")] public TArquivoeReinf[] evento;
    }

    /// <summary>
    /// One event of the lot, carried as raw XML instead of as one of the typed event classes below.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TArquivoeReinf
    {
        /// <summary>
        /// XmlAnyElement writes this element as the evento child exactly as built, so an event
        /// document of any namespace can be carried without a typed member for it.
        /// </summary>
        [XmlAnyElement] public XmlElement Any;
        /// <summary>
        /// Written as the id attribute of evento, not as a child element; a null value leaves the
        /// attribute out.
        /// </summary>
        [XmlAttribute] public string id;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.RetornoLoteEventos
{
    /// <summary>
    /// Retorno da recepção do lote
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// A reply is read only when its Reinf root is in this namespace; XmlSerializer rejects a
        /// root from any other namespace as not expected.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/retornoLoteEventos/v1_03_02";
        /// <summary>
        /// Stays null after reading when the root has no retornoLoteEventos child in this
        /// namespace.
        /// </summary>
        public ReinfRetornoLoteEventos retornoLoteEventos;
    }

    /// <summary>
    /// Holds the lot status and the per-event returns; either is null when the reply omits it.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfRetornoLoteEventos
    {
        public TStatus status;
        public ReinfRetornoLoteEventosRetornoEventos retornoEventos;
    }

    /// <summary>
    /// Lot-level status; the code is kept as a string, so it arrives exactly as sent and any check
    /// on it is a text comparison.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TStatus
    {
        public string cdStatus;
        public string descRetorno;
        /// <summary>
        /// XmlArrayItem reads a dadosRegistroOcorrenciaLote wrapper holding ocorrencias children
        /// into this array; without the wrapper the array stays null.
        /// </summary>
        [XmlArrayItem("ocorrencias", IsNullable = false)] public TRegistroOcorrenciasOcorrencias[] dadosRegistroOcorrenciaLote;
    }

    /// <summary>
    /// One occurrence reported for the lot; each of the four parts is plain text, null when its
    /// element is absent.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TRegistroOcorrenciasOcorrencias
    {
        public string tipo;
        public string localizacaoErroAviso;
        public string codigo;
        public string descricao;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfRetornoLoteEventosRetornoEventos
    {
        /// <summary>
        /// Each evento child of retornoEventos becomes one item, in document order.
        /// </summary>
        [XmlElement("evento")] public TArquivoReinf[] evento;
    }

    /// <summary>
    /// Keeps each returned event as untouched XML, so it can be handed to a second deserializer
    /// that knows its schema.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TArquivoReinf
    {
        /// <summary>
        /// Only the element is mapped; unlike the sent evento there is no id field, so an id
        /// attribute on reading is ignored.
        /// </summary>
        [XmlAnyElement] public XmlElement Any;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.RetornoTotalizadorEvento
{
    /// <summary>
    /// Retorno (totalizador) de um evento do lote
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// Namespace of the per-event totals; its classes are separate CLR types from the
        /// same-named ones of the lot return and contributor totals, even where the fields match.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtTotal/v1_03_02";
        /// <summary>
        /// Null when the root holds no evtTotal child in this namespace.
        /// </summary>
        public ReinfEvtTotal evtTotal;
    }

    /// <summary>
    /// Three blocks of the per-event return: status, reception data and totals, each null when
    /// absent.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotal
    {
        public ReinfEvtTotalIdeRecRetorno ideRecRetorno;
        public ReinfEvtTotalInfoRecEv infoRecEv;
        public ReinfEvtTotalInfoTotal infoTotal;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalIdeRecRetorno
    {
        /// <summary>
        /// Status sits one level down, under ideStatus, rather than directly in the event as in the
        /// lot return.
        /// </summary>
        public TStatus ideStatus;
    }

    /// <summary>
    /// Unlike the lot TStatus, the code field is cdRetorno and occurrences are direct regOcorrs
    /// siblings, not wrapped in a list element.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TStatus
    {
        public string cdRetorno;
        public string descRetorno;
        /// <summary>
        /// Flat array: every regOcorrs child becomes one item.
        /// </summary>
        [XmlElement("regOcorrs")] public TRegistroOcorrencias[] regOcorrs;
    }

    /// <summary>
    /// One occurrence on the event; its element names differ from the lot occurrence (tpOcorr
    /// against tipo, and so on), so the two shapes cannot share a type.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TRegistroOcorrencias
    {
        public string tpOcorr;
        public string localErroAviso;
        public string codResp;
        public string dscResp;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalInfoRecEv
    {
        /// <summary>
        /// Both fields are read as plain text, so leading zeros and formatting are kept as
        /// received.
        /// </summary>
        public string nrProtEntr;
        public string idEv;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalInfoTotal
    {
        /// <summary>
        /// Only nrRecArqBase is mapped; any other child of infoTotal is skipped on reading.
        /// </summary>
        public string nrRecArqBase;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.RetornoTotalizadorContribuinte
{
    /// <summary>
    /// Retorno da consulta dos totais do contribuinte no período fechado
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// Root and nested types here take this namespace, so a reply built on another schema fails
        /// at the root instead of being read partly.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtTotalContrib/v1_03_02";
        public ReinfEvtTotalContrib evtTotalContrib;
    }

    /// <summary>
    /// Contributor totals event: status plus the block of totals, each null when absent.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContrib
    {
        public ReinfEvtTotalContribIdeRecRetorno ideRecRetorno;
        public ReinfEvtTotalContribInfoTotalContrib infoTotalContrib;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribIdeRecRetorno
    {
        /// <summary>
        /// Read like the per-event status, but into this namespace's own TStatus type.
        /// </summary>
        public TStatus ideStatus;
    }

    /// <summary>
    /// Field for field the same as the per-event TStatus, yet the XmlType namespace differs, so
    /// each type only reads documents of its own schema.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class TStatus
    {
        public string cdRetorno;
        public string descRetorno;
        [XmlElement("regOcorrs")] public TRegistroOcorrencias[] regOcorrs;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class TRegistroOcorrencias
    {
        public string tpOcorr;
        public string localErroAviso;
        public string codResp;
        public string dscResp;
    }

    /// <summary>
    /// Five independent groups, each a flat array of repeated sibling elements named as given in
    /// its attribute.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContrib
    {
        /// <summary>
        /// XML names are case-sensitive, so these capitalized names must match the reply exactly or
        /// the group is silently left null.
        /// </summary>
        [XmlElement("RTom")] public ReinfEvtTotalContribInfoTotalContribRTom[] RTom;
        [XmlElement("RPrest")] public ReinfEvtTotalContribInfoTotalContribRPrest[] RPrest;
        [XmlElement("RRecRepAD")] public ReinfEvtTotalContribInfoTotalContribRRecRepAD[] RRecRepAD;
        [XmlElement("RComl")] public ReinfEvtTotalContribInfoTotalContribRComl[] RComl;
        [XmlElement("RCPRB")] public ReinfEvtTotalContribInfoTotalContribRCPRB[] RCPRB;
    }

    /// <summary>
    /// Totals for one provider; amounts stay strings and are never parsed on reading.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRTom
    {
        public string cnpjPrestador;
        public string vlrTotalBaseRet;
        /// <summary>
        /// Zero or more infoCRTom entries for the provider, each its own sibling element.
        /// </summary>
        [XmlElement("infoCRTom")] public ReinfEvtTotalContribInfoTotalContribRTomInfoCRTom[] infoCRTom;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRTomInfoCRTom
    {
        /// <summary>
        /// Capitalized CRTom and VlrCRTom must match the element names exactly, since matching is
        /// case-sensitive.
        /// </summary>
        public string CRTom;
        public string VlrCRTom;
        public string VlrCRTomSusp;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRPrest
    {
        /// <summary>
        /// A byte, so this text is parsed as a number on reading; a non-numeric value or one above
        /// 255 makes deserialization throw.
        /// </summary>
        public byte tpInscTomador;
        public string nrInscTomador;
        public string vlrTotalBaseRet;
        public string vlrTotalRetPrinc;
        public string vlrTotalRetAdic;
        public string vlrTotalNRetPrinc;
        public string vlrTotalNRetAdic;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRRecRepAD
    {
        /// <summary>
        /// Same text-only pattern as the other groups: no amount in this class is converted, so
        /// whatever format the reply uses passes through.
        /// </summary>
        public string cnpjAssocDesp;
        public string vlrTotalRep;
        public string CRRecRepAD;
        public string vlrCRRecRepAD;
        public string vlrCRRecRepADSusp;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRComl
    {
        public string CRComl;
        public string vlrCRComl;
        public string vlrCRComlSusp;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtTotalContribInfoTotalContribRCPRB
    {
        public string CRCPRB;
        public string vlrCRCPRB;
        public string vlrCRCPRBSusp;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtInfoContribuinte
{
    /// <summary>
    /// Evento R-1000: informações do contribuinte
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// When a Reinf from this namespace is serialized, every nested element of the R-1000 event
        /// is written under this constant.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtInfoContribuinte/v1_03_02";
        public ReinfEvtInfoContri evtInfoContri;
    }

    /// <summary>
    /// Event body; its id goes out as an attribute of evtInfoContri.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContri
    {
        public ReinfEvtInfoContriIdeEvento ideEvento;
        public ReinfEvtInfoContriIdeContri ideContri;
        public ReinfEvtInfoContriInfoContri infoContri;
        /// <summary>
        /// A null id leaves the attribute out of the output.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriIdeEvento
    {
        /// <summary>
        /// A uint field cannot be omitted, so tpAmb and procEmi are always written, as 0 when never
        /// set.
        /// </summary>
        public uint tpAmb;
        public uint procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriIdeContri
    {
        /// <summary>
        /// tpInsc is a byte: always written as decimal text, 0 if unset.
        /// </summary>
        public byte tpInsc;
        public string nrInsc;
    }

    /// <summary>
    /// XML choice between alteracao, exclusao and inclusao, held in one object field.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContri
    {
        /// <summary>
        /// When writing, the runtime type picks the element name (an Inclusao object goes out as
        /// inclusao); when reading, the element name picks the type. A value of any other type
        /// fails serialization, and null writes no child.
        /// </summary>
        [XmlElement("alteracao", typeof(ReinfEvtInfoContriInfoContriAlteracao)), XmlElement("exclusao", typeof(ReinfEvtInfoContriInfoContriExclusao)), XmlElement("inclusao", typeof(ReinfEvtInfoContriInfoContriInclusao))] public object Item;
    }

    /// <summary>
    /// Inclusion form: validity period plus registration data.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriInclusao
    {
        public ReinfEvtInfoContriInfoContriInclusaoIdePeriodo idePeriodo;
        public ReinfEvtInfoContriInfoContriInclusaoInfoCadastro infoCadastro;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriInclusaoIdePeriodo
    {
        /// <summary>
        /// Validity kept as text, so its format is whatever the caller sets; a null fimValid is
        /// simply left out.
        /// </summary>
        public string iniValid;
        public string fimValid;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriInclusaoInfoCadastro
    {
        public string classTrib;
        /// <summary>
        /// These three indicators have no Specified partner, so they are always written, 0 when
        /// unset.
        /// </summary>
        public uint indEscrituracao;
        public uint indDesoneracao;
        public uint indAcordoIsenMulta;
        /// <summary>
        /// Written only while indSitPJSpecified is true; with the flag false the element is left
        /// out whatever indSitPJ holds. On reading, the serializer sets the flag when the element
        /// is present.
        /// </summary>
        public uint indSitPJ;
        /// <summary>
        /// XmlIgnore keeps the flag out of the XML; the serializer finds it by the Specified suffix
        /// on the field's name.
        /// </summary>
        [XmlIgnore] public bool indSitPJSpecified;
        /// <summary>
        /// A null contato writes no contato element.
        /// </summary>
        public ReinfEvtInfoContriInfoContriInclusaoInfoCadastroContato contato;
        /// <summary>
        /// Each item becomes its own softHouse sibling element.
        /// </summary>
        [XmlElement("softHouse")] public ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse[] softHouse;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriInclusaoInfoCadastroContato
    {
        public string nmCtt;
        public string cpfCtt;
        public string foneFixo;
        public string foneCel;
        public string email;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriInclusaoInfoCadastroSoftHouse
    {
        public string cnpjSoftHouse;
        public string nmRazao;
        public string nmCont;
        public string telefone;
        public string email;
    }

    /// <summary>
    /// Change form: carries a third block, novaValidade, besides period and registration data.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracao
    {
        public ReinfEvtInfoContriInfoContriAlteracaoIdePeriodo idePeriodo;
        public ReinfEvtInfoContriInfoContriAlteracaoInfoCadastro infoCadastro;
        /// <summary>
        /// Null when no new validity is sent, and then no novaValidade element is written.
        /// </summary>
        public ReinfEvtInfoContriInfoContriAlteracaoNovaValidade novaValidade;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracaoIdePeriodo
    {
        public string iniValid;
        public string fimValid;
    }

    /// <summary>
    /// Same fields as the inclusion registration data but a separate type, so an inclusion object
    /// cannot be assigned here.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracaoInfoCadastro
    {
        public string classTrib;
        public uint indEscrituracao;
        public uint indDesoneracao;
        public uint indAcordoIsenMulta;
        /// <summary>
        /// Same Specified rule as in the inclusion: indSitPJ goes out only while indSitPJSpecified
        /// is true.
        /// </summary>
        public uint indSitPJ;
        [XmlIgnore] public bool indSitPJSpecified;
        public ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroContato contato;
        [XmlElement("softHouse")] public ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse[] softHouse;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroContato
    {
        public string nmCtt;
        public string cpfCtt;
        public string foneFixo;
        public string foneCel;
        public string email;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracaoInfoCadastroSoftHouse
    {
        public string cnpjSoftHouse;
        public string nmRazao;
        public string nmCont;
        public string telefone;
        public string email;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriAlteracaoNovaValidade
    {
        public string iniValid;
        public string fimValid;
    }

    /// <summary>
    /// Exclusion form names only the period; no registration data goes with it.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriExclusao
    {
        public ReinfEvtInfoContriInfoContriExclusaoIdePeriodo idePeriodo;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtInfoContriInfoContriExclusaoIdePeriodo
    {
        public string iniValid;
        public string fimValid;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtTomadorServicos
{
    /// <summary>
    /// Evento R-2010: serviços tomados
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-2010 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtTomadorServicos/v1_03_02";
        public ReinfEvtServTom evtServTom;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTom
    {
        public ReinfEvtServTomIdeEvento ideEvento;
        public ReinfEvtServTomIdeContri ideContri;
        public ReinfEvtServTomInfoServTom infoServTom;
        /// <summary>
        /// id is an attribute of evtServTom; null omits it.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomIdeEvento
    {
        /// <summary>
        /// indRetif and procEmi are bytes and always written, 0 when unset; nrRecibo is a string
        /// and disappears from the output when null.
        /// </summary>
        public byte indRetif;
        public string nrRecibo;
        /// <summary>
        /// Period kept as text with no date conversion, so its format comes from the caller.
        /// </summary>
        public string perApur;
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomInfoServTom
    {
        public ReinfEvtServTomInfoServTomIdeEstabObra ideEstabObra;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomInfoServTomIdeEstabObra
    {
        /// <summary>
        /// tpInscEstab and indObra are bytes, so they are written even when left at 0.
        /// </summary>
        public byte tpInscEstab;
        public string nrInscEstab;
        public byte indObra;
        public ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServ idePrestServ;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServ
    {
        public string cnpjPrestador;
        /// <summary>
        /// Totals are strings written as given: the decimal separator and number of places come
        /// from the caller's text.
        /// </summary>
        public string vlrTotalBruto;
        public string vlrTotalBaseRet;
        public string vlrTotalRetPrinc;
        public string vlrTotalRetAdic;
        public string vlrTotalNRetPrinc;
        public string vlrTotalNRetAdic;
        /// <summary>
        /// byte flag, always written.
        /// </summary>
        public byte indCPRB;
        /// <summary>
        /// One nfs element per item, as siblings inside idePrestServ.
        /// </summary>
        [XmlElement("nfs")] public ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs[] nfs;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfs
    {
        public string serie;
        public string numDocto;
        /// <summary>
        /// DataType date writes only year, month and day, dropping the time of day; an unset field
        /// writes the date part of DateTime.MinValue.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime dtEmissaoNF;
        public string vlrBruto;
        public string obs;
        /// <summary>
        /// Each infoTpServ item is a sibling element within its nfs.
        /// </summary>
        [XmlElement("infoTpServ")] public ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ[] infoTpServ;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServTomInfoServTomIdeEstabObraIdePrestServNfsInfoTpServ
    {
        /// <summary>
        /// All values are text; null ones are omitted rather than written as zero.
        /// </summary>
        public string tpServico;
        public string vlrBaseRet;
        public string vlrRetencao;
        public string vlrRetSub;
        public string vlrNRetPrinc;
        public string vlrServicos15;
        public string vlrServicos20;
        public string vlrServicos25;
        public string vlrAdicional;
        public string vlrNRetAdic;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtPrestadorServicos
{
    /// <summary>
    /// Evento R-2020: serviços prestados
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-2020 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtPrestadorServicos/v1_03_02";
        public ReinfEvtServPrest evtServPrest;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrest
    {
        public ReinfEvtServPrestIdeEvento ideEvento;
        public ReinfEvtServPrestIdeContri ideContri;
        public ReinfEvtServPrestInfoServPrest infoServPrest;
        /// <summary>
        /// Attribute of evtServPrest; null leaves it out.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestIdeEvento
    {
        /// <summary>
        /// Bytes are always written, 0 when unset; a null nrRecibo is left out.
        /// </summary>
        public byte indRetif;
        public string nrRecibo;
        public string perApur;
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestInfoServPrest
    {
        public ReinfEvtServPrestInfoServPrestIdeEstabPrest ideEstabPrest;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestInfoServPrestIdeEstabPrest
    {
        /// <summary>
        /// A uint, so the element is always present, 0 when unset.
        /// </summary>
        public uint tpInscEstabPrest;
        public string nrInscEstabPrest;
        public ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomador ideTomador;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomador
    {
        /// <summary>
        /// tpInscTomador and indObra are bytes and always written; the totals that follow are
        /// strings taken as given.
        /// </summary>
        public byte tpInscTomador;
        public string nrInscTomador;
        public byte indObra;
        public string vlrTotalBruto;
        public string vlrTotalBaseRet;
        public string vlrTotalRetPrinc;
        public string vlrTotalRetAdic;
        public string vlrTotalNRetPrinc;
        public string vlrTotalNRetAdic;
        /// <summary>
        /// One nfs sibling element per item inside ideTomador.
        /// </summary>
        [XmlElement("nfs")] public ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs[] nfs;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfs
    {
        public string serie;
        public string numDocto;
        /// <summary>
        /// Only the date part is written, as xs:date; any time of day is dropped.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime dtEmissaoNF;
        public string vlrBruto;
        public string obs;
        /// <summary>
        /// One infoTpServ sibling element per item.
        /// </summary>
        [XmlElement("infoTpServ")] public ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ[] infoTpServ;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtServPrestInfoServPrestIdeEstabPrestIdeTomadorNfsInfoTpServ
    {
        /// <summary>
        /// Text values, each left out when null.
        /// </summary>
        public string tpServico;
        public string vlrBaseRet;
        public string vlrRetencao;
        public string vlrRetSub;
        public string vlrNRetPrinc;
        public string vlrServicos15;
        public string vlrServicos20;
        public string vlrServicos25;
        public string vlrAdicional;
        public string vlrNRetAdic;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtInfoCPRB
{
    /// <summary>
    /// Evento R-2060: contribuição previdenciária sobre a receita bruta
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-2060 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtInfoCPRB/v1_03_02";
        public ReinfEvtCPRB evtCPRB;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRB
    {
        public ReinfEvtCPRBIdeEvento ideEvento;
        public ReinfEvtCPRBIdeContri ideContri;
        public ReinfEvtCPRBInfoCPRB infoCPRB;
        /// <summary>
        /// Attribute of evtCPRB; null leaves it out.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBIdeEvento
    {
        public byte indRetif;
        public string nrRecibo;
        public string perApur;
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBInfoCPRB
    {
        public ReinfEvtCPRBInfoCPRBIdeEstab ideEstab;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBInfoCPRBIdeEstab
    {
        /// <summary>
        /// A uint, always written; the three totals after it are strings passed through as given.
        /// </summary>
        public uint tpInscEstab;
        public string nrInscEstab;
        public string vlrRecBrutaTotal;
        public string vlrCPApurTotal;
        public string vlrCPRBSuspTotal;
        /// <summary>
        /// One tipoCod sibling element per item inside ideEstab.
        /// </summary>
        [XmlElement("tipoCod")] public ReinfEvtCPRBInfoCPRBIdeEstabTipoCod[] tipoCod;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBInfoCPRBIdeEstabTipoCod
    {
        public string codAtivEcon;
        public string vlrRecBrutaAtiv;
        public string vlrExcRecBruta;
        public string vlrAdicRecBruta;
        public string vlrBcCPRB;
        public string vlrCPRBapur;
        /// <summary>
        /// One tipoAjuste sibling element per item inside its tipoCod.
        /// </summary>
        [XmlElement("tipoAjuste")] public ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste[] tipoAjuste;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtCPRBInfoCPRBIdeEstabTipoCodTipoAjuste
    {
        /// <summary>
        /// tpAjuste is a byte and always written.
        /// </summary>
        public byte tpAjuste;
        public string codAjuste;
        public string vlrAjuste;
        public string descAjuste;
        /// <summary>
        /// Unlike the DateTime dates of the service events, dtAjuste is a string, so no date
        /// formatting is applied to it.
        /// </summary>
        public string dtAjuste;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtReabreEvPer
{
    /// <summary>
    /// Evento R-2098: reabertura dos eventos do período
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-2098 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtReabreEvPer/v1_03_02";
        public ReinfEvtReabreEvPer evtReabreEvPer;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtReabreEvPer
    {
        /// <summary>
        /// Only event identification and contributor; no body block.
        /// </summary>
        public ReinfEvtReabreEvPerIdeEvento ideEvento;
        public ReinfEvtReabreEvPerIdeContri ideContri;
        /// <summary>
        /// Attribute of evtReabreEvPer; null leaves it out.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtReabreEvPerIdeEvento
    {
        /// <summary>
        /// Period as text; tpAmb and procEmi are value types and always written.
        /// </summary>
        public string perApur;
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtReabreEvPerIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtFechamento
{
    /// <summary>
    /// Evento R-2099: fechamento dos eventos do período
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-2099 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtFechamento/v1_03_02";
        public ReinfEvtFechaEvPer evtFechaEvPer;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtFechaEvPer
    {
        public ReinfEvtFechaEvPerIdeEvento ideEvento;
        public ReinfEvtFechaEvPerIdeContri ideContri;
        /// <summary>
        /// A null ideRespInf writes no element.
        /// </summary>
        public ReinfEvtFechaEvPerIdeRespInf ideRespInf;
        public ReinfEvtFechaEvPerInfoFech infoFech;
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtFechaEvPerIdeEvento
    {
        public string perApur;
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtFechaEvPerIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtFechaEvPerIdeRespInf
    {
        public string nmResp;
        public string cpfResp;
        public string telefone;
        public string email;
    }

    /// <summary>
    /// Each flag is a non-nullable enum with no Specified partner, so all seven are always written.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtFechaEvPerInfoFech
    {
        public ReinfEvtFechaEvPerInfoFechEvtServTm evtServTm;
        public ReinfEvtFechaEvPerInfoFechEvtServPr evtServPr;
        public ReinfEvtFechaEvPerInfoFechEvtAssDespRec evtAssDespRec;
        public ReinfEvtFechaEvPerInfoFechEvtAssDespRep evtAssDespRep;
        public ReinfEvtFechaEvPerInfoFechEvtComProd evtComProd;
        public ReinfEvtFechaEvPerInfoFechEvtCPRB evtCPRB;
        public ReinfEvtFechaEvPerInfoFechEvtPgtos evtPgtos;
        /// <summary>
        /// compSemMovto is a string and, unlike the flags, is left out when null.
        /// </summary>
        public string compSemMovto;
    }

    /// <summary>
    /// Member names are the XML text, S or N; an unset field holds the default value, S, the first
    /// member.
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtServTm { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtServPr { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtAssDespRec { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtAssDespRep { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtComProd { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtCPRB { S, N }

    [XmlType(Namespace = Reinf.Ns)]
    public enum ReinfEvtFechaEvPerInfoFechEvtPgtos { S, N }
}

namespace DrateVio.Virtual.Services.EFDReinf.EvtExclusao
{
    /// <summary>
    /// Evento R-9000: exclusão de evento
    /// </summary>
    [XmlType(Namespace = Reinf.Ns)]
    [XmlRoot(Namespace = Reinf.Ns, IsNullable = false)]
    public class Reinf
    {
        /// <summary>
        /// R-9000 documents are written under this namespace; nested types reach it through
        /// Reinf.Ns.
        /// </summary>
        public const string Ns = "http://www.reinf.esocial.gov.br/schemas/evtExclusao/v1_03_02";
        public ReinfEvtExclusao evtExclusao;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtExclusao
    {
        public ReinfEvtExclusaoIdeEvento ideEvento;
        public ReinfEvtExclusaoIdeContri ideContri;
        public ReinfEvtExclusaoInfoExclusao infoExclusao;
        /// <summary>
        /// Attribute of evtExclusao; null leaves it out.
        /// </summary>
        [XmlAttribute] public string id;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtExclusaoIdeEvento
    {
        public uint tpAmb;
        public byte procEmi;
        public string verProc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtExclusaoIdeContri
    {
        public byte tpInsc;
        public string nrInsc;
    }

    [XmlType(Namespace = Reinf.Ns)]
    public class ReinfEvtExclusaoInfoExclusao
    {
        /// <summary>
        /// All three stay text, each omitted when null, so perApur keeps whatever format the caller
        /// gives it.
        /// </summary>
        public string tpEvento;
        public string nrRecEvt;
        public string perApur;
    }
}
