// Cliente SOAP do serviço de recepção da InvoiCy (Migrate), no formato gerado pelo wsdl.exe (Web Reference).
namespace DrateVio.Virtual.Services.WS.NFSe.Migrate.InvoiCyRecepcao
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "recepcaoSoapBinding", Namespace = "InvoiCy")]
    public partial class recepcao : SoapHttpClientProtocol
    {
        /// <summary>
        /// The endpoint is fixed here, so reaching any other address means setting Url after
        /// construction.
        /// </summary>
        public recepcao()
        {
            this.Url = "https://homolog.invoicy.com.br/arecepcao.aspx";
        }

        /// <summary>
        /// With Wrapped literal style, the argument goes inside a recepcao.Execute element in the
        /// InvoiCy namespace. The result is taken from the Invoicyretorno child of
        /// recepcao.ExecuteResponse, as the return attribute specifies.
        /// </summary>
        [SoapDocumentMethod("InvoiCyaction/ARECEPCAO.Execute", RequestElementName = "recepcao.Execute", RequestNamespace = "InvoiCy",
            ResponseElementName = "recepcao.ExecuteResponse", ResponseNamespace = "InvoiCy", Use = System.Web.Services.Description.SoapBindingUse.Literal,
            ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Invoicyretorno")]
        public Invoicyretorno Execute(InvoiCy Invoicyrecepcao)
        {
            // Invoke returns the deserialized reply parts, and element 0 holds the Invoicyretorno.
            object[] results = this.Invoke("Execute", new object[] { Invoicyrecepcao });
            return ((Invoicyretorno)(results[0]));
        }
    }

    [XmlType(Namespace = "InvoiCy")]
    public partial class InvoiCy
    {
        public InvoiCyRecepcaoCabecalho Cabecalho { get; set; }
        public InvoiCyRecepcaoInformacoes Informacoes { get; set; }
        /// <summary>
        /// Each array entry is written as a DadosItem element inside the Dados wrapper.
        /// </summary>
        [XmlArrayItem("DadosItem", IsNullable = false)]
        public InvoiCyRecepcaoDadosItem[] Dados { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.Cabecalho", Namespace = "InvoiCy")]
    public partial class InvoiCyRecepcaoCabecalho
    {
        public string EmpPK { get; set; }
        public string EmpCK { get; set; }
        public string EmpCO { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.Informacoes", Namespace = "InvoiCy")]
    public partial class InvoiCyRecepcaoInformacoes
    {
        public string Texto { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.DadosItem", Namespace = "InvoiCy")]
    public partial class InvoiCyRecepcaoDadosItem
    {
        public string Documento { get; set; }
        public string Parametros { get; set; }
    }

    [XmlType(Namespace = "InvoiCy")]
    public partial class Invoicyretorno
    {
        /// <summary>
        /// The reply's Mensagem wrapper holds MensagemItem elements, each of which can carry its
        /// own DocumentosItem list.
        /// </summary>
        [XmlArrayItem("MensagemItem", IsNullable = false)]
        public InvoiCyRetornoMensagemItem[] Mensagem { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRetorno.MensagemItem", Namespace = "InvoiCy")]
    public partial class InvoiCyRetornoMensagemItem
    {
        /// <summary>
        /// Codigo is an int, so a non-numeric value in the reply makes deserialization fail.
        /// </summary>
        public int Codigo { get; set; }
        public string Descricao { get; set; }
        [XmlArrayItem("DocumentosItem", IsNullable = false)]
        public InvoiCyRetornoMensagemItemDocumentosItem[] Documentos { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRetorno.MensagemItem.DocumentosItem", Namespace = "InvoiCy")]
    public partial class InvoiCyRetornoMensagemItemDocumentosItem
    {
        public string Documento { get; set; }
    }
}
