// Stand-in for the InvoiCy NFS-e integrator's reception service (Migrate, GeneXus "arecepcao.aspx", SOAP action
// InvoiCyaction/ARECEPCAO.Execute, namespace InvoiCy). It checks the partner key and the MD5 of each document, keeps
// every RPS it receives in files under Path.GetTempPath()/dratevio-invoicy/<CNPJ>/, authorises an RPS with an NFS-e
// number and verification code it assigns (or rejects it with 999 and the reason), answers 111 to an RPS already
// processed, cancels on the cancel event (101), and answers queries with the stored state, the document's XML and a
// PDF built from it (Base64).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "InvoiCy")]
    [WebServiceBinding(Name = "recepcaoSoapBinding", Namespace = "InvoiCy")]
    public class InvoiCyRecepcao : WebService
    {
        /// <summary>Partners known to the integrator: partner key (EmpPK) and communication key.</summary>
        private static readonly Dictionary<string, string> parceiros = new Dictionary<string, string> { { "DRATEVIO-PARCEIRO", "DRATEVIO-COMUNICACAO" } };
        private static readonly object trava = new object();
        private static string Pasta { get { return Path.Combine(Path.GetTempPath(), "dratevio-invoicy"); } }

        [WebMethod(MessageName = "Execute")]
        [SoapDocumentMethod("InvoiCyaction/ARECEPCAO.Execute", RequestElementName = "recepcao.Execute", RequestNamespace = "InvoiCy",
            ResponseElementName = "recepcao.ExecuteResponse", ResponseNamespace = "InvoiCy", Use = System.Web.Services.Description.SoapBindingUse.Literal,
            ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("Invoicyretorno")]
        public Invoicyretorno Execute(InvoiCy Invoicyrecepcao)
        {
            InvoiCyRecepcaoDadosItem dados = Invoicyrecepcao == null || Invoicyrecepcao.Dados == null ? null : Invoicyrecepcao.Dados.FirstOrDefault();
            if (dados == null || string.IsNullOrEmpty(dados.Documento))
                return Mensagem(2, "Nenhum documento recebido.");
            string chave;
            if (Invoicyrecepcao.Cabecalho == null || !parceiros.TryGetValue(Invoicyrecepcao.Cabecalho.EmpPK ?? "", out chave))
                return Mensagem(3, "Chave do parceiro (EmpPK) não cadastrada.");
            if (Md5(chave + dados.Documento) != Invoicyrecepcao.Cabecalho.EmpCK)
                return Mensagem(4, "Chave de comunicação (EmpCK) não confere com o documento.");
            XElement doc;
            try { doc = XElement.Parse(dados.Documento); }
            catch (Exception ex) { return Mensagem(5, "Documento XML inválido: " + ex.Message); }
            lock (trava)
            {
                switch (doc.Name.LocalName)
                {
                    case "Envio": return Emitir(doc);
                    case "EnvioEvento": return Cancelar(doc.Element("Evento"));
                    case "Consulta": return Consultar(doc, XElement.Parse(dados.Parametros ?? "<ParametrosConsulta/>"));
                    default: return Mensagem(6, "Tipo de documento não suportado: " + doc.Name.LocalName);
                }
            }
        }

        private Invoicyretorno Emitir(XElement pEnvio)
        {
            XElement rps = pEnvio.Element("RPS") ?? new XElement("RPS");
            string cnpj = Valor(rps, "Prestador", "CNPJ_prest"), numero = Valor(rps, "RPSNumero"), serie = Valor(rps, "RPSSerie");
            if (cnpj.Length != 14 || numero == "")
                return Mensagem(7, "RPS sem número ou sem CNPJ do prestador.");
            string arquivo = Arquivo(cnpj, serie, numero);
            XElement registro = File.Exists(arquivo) ? XElement.Load(arquivo) : null;
            if (registro != null && (string)registro.Attribute("Situacao") != "999")
                return Fragmento(registro, "111", "RPS já processado anteriormente; consulte a situação.");

            string tomador = Valor(rps, "Tomador", "TomaCNPJ") + Valor(rps, "Tomador", "TomaCPF");
            decimal valor = Decimal(Valor(rps, "Servico", "Valores", "ValServicos")), aliquota = Decimal(Valor(rps, "Servico", "Valores", "ValAliqISS"));
            List<string> falhas = new List<string>();
            if (tomador.Length != 11 && tomador.Length != 14)
                falhas.Add("CPF/CNPJ do tomador inválido");
            if (valor <= 0)
                falhas.Add("valor dos serviços não informado");
            if (aliquota < 2 || aliquota > 5)
                falhas.Add("alíquota do ISS fora da faixa de 2% a 5%");
            if (Valor(rps, "Servico", "Discriminacao") == "" || Valor(rps, "Servico", "IteListServico") == "")
                falhas.Add("discriminação ou item da lista de serviços não informado");

            registro = new XElement("Rps", new XAttribute("Numero", numero), new XAttribute("Serie", serie), new XAttribute("Protocolo", DateTime.Now.ToString("yyyyMMddHHmmssfff")), pEnvio);
            if (falhas.Count > 0)
            {
                registro.Add(new XAttribute("Situacao", "999"), new XAttribute("Descricao", "Rejeição: " + string.Join("; ", falhas) + "."));
            }
            else
            {
                string contador = Path.Combine(Path.GetDirectoryName(arquivo), "ultima-nfse.txt");
                // The number comes from a counter file per CNPJ folder; a real NFS-e number is
                // given by the city's system.
                int nfse = (File.Exists(contador) ? int.Parse(File.ReadAllText(contador)) : 0) + 1;
                File.WriteAllText(contador, nfse.ToString());
                registro.Add(new XAttribute("Situacao", "100"), new XAttribute("Descricao", "NFS-e autorizada."), new XAttribute("NFSeNumero", nfse),
                    new XAttribute("CodVerificacao", Md5(cnpj + serie + numero + nfse).Substring(0, 8).ToUpper()));
            }
            registro.Save(arquivo);
            return Fragmento(registro, (string)registro.Attribute("Situacao"), (string)registro.Attribute("Descricao"));
        }

        private Invoicyretorno Cancelar(XElement pEvento)
        {
            pEvento = pEvento ?? new XElement("Evento");
            string arquivo = Arquivo(Valor(pEvento, "CNPJ"), Valor(pEvento, "RPSSerie"), Valor(pEvento, "RPSNumero"));
            XElement registro = File.Exists(arquivo) ? XElement.Load(arquivo) : null;
            XElement resposta = registro ?? new XElement("Rps", new XAttribute("Numero", Valor(pEvento, "RPSNumero")));
            if (Valor(pEvento, "EveTp") != "110111")
                return Fragmento(resposta, "999", "Evento não suportado: " + Valor(pEvento, "EveTp") + ".");
            if (registro == null)
                return Fragmento(resposta, "999", "RPS não encontrado.");
            if ((string)registro.Attribute("Situacao") != "100")
                return Fragmento(registro, "999", "A NFS-e não está autorizada.");
            if ((string)registro.Attribute("NFSeNumero") != Valor(pEvento, "NFSeNumero"))
                return Fragmento(registro, "999", "O número da NFS-e não confere com o RPS.");
            registro.SetAttributeValue("Situacao", "101");
            registro.SetAttributeValue("Descricao", "Cancelamento de NFS-e homologado.");
            registro.SetAttributeValue("Protocolo", DateTime.Now.ToString("yyyyMMddHHmmssfff"));
            registro.Save(arquivo);
            return Fragmento(registro, "101", "Cancelamento de NFS-e homologado.");
        }

        private Invoicyretorno Consultar(XElement pConsulta, XElement pParametros)
        {
            string pasta = Path.Combine(Pasta, Valor(pConsulta, "CnpjEmissor"));
            int inicial = int.Parse("0" + Valor(pConsulta, "NumeroInicial")), final = int.Parse("0" + Valor(pConsulta, "NumeroFinal"));
            bool xml = Valor(pParametros, "XMLCompleto") == "S", pdf = Valor(pParametros, "PDFBase64") == "S";
            List<InvoiCyRetornoMensagemItemDocumentosItem> documentos = new List<InvoiCyRetornoMensagemItemDocumentosItem>();
            for (int n = inicial; n <= final && Directory.Exists(pasta) && n - inicial < 500; n++)
            {
                string arquivo = Arquivo(Valor(pConsulta, "CnpjEmissor"), Valor(pConsulta, "Serie"), n.ToString());
                if (!File.Exists(arquivo))
                    continue;
                XElement r = XElement.Load(arquivo);
                string situacao = (string)r.Attribute("Situacao");
                bool emitida = situacao == "100" || situacao == "101";
                XElement nota = new XElement("CompNfse", new XElement("Nfse", new XElement("Numero", (string)r.Attribute("NFSeNumero")),
                    new XElement("CodigoVerificacao", (string)r.Attribute("CodVerificacao")), new XElement("Situacao", situacao)), r.Element("Envio"));
                documentos.Add(new InvoiCyRetornoMensagemItemDocumentosItem
                {
                    Documento = new XElement("Documento",
                        new XElement("DocModelo", "NFSe"),
                        new XElement("DocNumero", n),
                        new XElement("DocSerie", (string)r.Attribute("Serie")),
                        new XElement("DocChaAcesso", emitida ? Valor(pConsulta, "CnpjEmissor") + ((string)r.Attribute("NFSeNumero")).PadLeft(15, '0') + (string)r.Attribute("CodVerificacao") : ""),
                        new XElement("DocProtocolo", (string)r.Attribute("Protocolo")),
                        new XElement("DocSitCodigo", situacao),
                        new XElement("DocSitDescricao", (string)r.Attribute("Descricao")),
                        new XElement("DocXML", xml && emitida ? Convert.ToBase64String(Encoding.UTF8.GetBytes(nota.ToString(SaveOptions.DisableFormatting))) : ""),
                        new XElement("DocPDF", pdf && emitida ? Convert.ToBase64String(Pdf(r)) : ""),
                        Nfse(r)).ToString(SaveOptions.DisableFormatting)
                });
            }
            if (documentos.Count == 0)
                return Mensagem(8, "Nenhum documento localizado para a consulta.");
            return new Invoicyretorno { Mensagem = new[] { new InvoiCyRetornoMensagemItem { Codigo = 100, Descricao = "Consulta realizada.", Documentos = documentos.ToArray() } } };
        }

        /// <summary>A one-page PDF (the DANFSe) with the NFS-e data and the RPS's values.</summary>
        private static byte[] Pdf(XElement pRegistro)
        {
            XElement rps = pRegistro.Element("Envio").Element("RPS");
            string[] linhas = {
                "DANFSe - Documento Auxiliar da Nota Fiscal de Servicos Eletronica",
                "NFS-e " + (string)pRegistro.Attribute("NFSeNumero") + "  Codigo de verificacao " + (string)pRegistro.Attribute("CodVerificacao") +
                    ((string)pRegistro.Attribute("Situacao") == "101" ? "  CANCELADA" : ""),
                "RPS " + Valor(rps, "RPSNumero") + " serie " + Valor(rps, "RPSSerie") + " emitido em " + Valor(rps, "dEmis"),
                "Prestador " + Valor(rps, "Prestador", "CNPJ_prest") + " " + Valor(rps, "Prestador", "xNome"),
                "Tomador " + Valor(rps, "Tomador", "TomaCNPJ") + Valor(rps, "Tomador", "TomaCPF") + " " + Valor(rps, "Tomador", "TomaRazaoSocial"),
                "Servico " + Valor(rps, "Servico", "IteListServico") + ": " + Valor(rps, "Servico", "Discriminacao"),
                "Valor " + Valor(rps, "Servico", "Valores", "ValServicos") + "  ISS " + Valor(rps, "Servico", "Valores", "ValISS") };
            string texto = "BT /F1 10 Tf 40 800 Td 16 TL " + string.Concat(linhas.Select(l => "(" + l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ") ' ")) + "ET";
            string[] objetos = {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + Encoding.GetEncoding(1252).GetByteCount(texto) + " >>\nstream\n" + texto + "\nendstream" };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> posicoes = new List<int>();
            for (int i = 0; i < objetos.Length; i++)
            {
                posicoes.Add(Encoding.GetEncoding(1252).GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objetos[i]).Append("\nendobj\n");
            }
            int xref = Encoding.GetEncoding(1252).GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objetos.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int p in posicoes)
                pdf.Append(p.ToString("0000000000")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objetos.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            return Encoding.GetEncoding(1252).GetBytes(pdf.ToString());
        }

        private static Invoicyretorno Fragmento(XElement pRegistro, string pCodigo, string pDescricao)
        {
            XElement doc = new XElement("Documento",
                new XElement("DocNumero", (string)pRegistro.Attribute("Numero")),
                new XElement("DocProtocolo", (string)pRegistro.Attribute("Protocolo")),
                new XElement("Situacao", new XElement("SitCodigo", pCodigo), new XElement("SitDescricao", pDescricao)),
                Nfse(pRegistro));
            return new Invoicyretorno { Mensagem = new[] { new InvoiCyRetornoMensagemItem { Codigo = 100, Descricao = "Documento processado.",
                Documentos = new[] { new InvoiCyRetornoMensagemItemDocumentosItem { Documento = doc.ToString(SaveOptions.DisableFormatting) } } } } };
        }

        private static XElement Nfse(XElement pRegistro)
        {
            return new XElement("NFSe", new XElement("NFSeNumero", (string)pRegistro.Attribute("NFSeNumero") ?? ""),
                new XElement("NFSeCodVerificacao", (string)pRegistro.Attribute("CodVerificacao") ?? ""));
        }

        private static Invoicyretorno Mensagem(int pCodigo, string pDescricao)
        {
            return new Invoicyretorno { Mensagem = new[] { new InvoiCyRetornoMensagemItem { Codigo = pCodigo, Descricao = pDescricao } } };
        }

        private static string Arquivo(string pCnpj, string pSerie, string pNumero)
        {
            string pasta = Path.Combine(Pasta, new string(pCnpj.Where(char.IsLetterOrDigit).ToArray()));
            Directory.CreateDirectory(pasta);
            return Path.Combine(pasta, new string(pSerie.Where(char.IsLetterOrDigit).ToArray()) + "-" + int.Parse("0" + pNumero) + ".xml");
        }

        private static string Valor(XElement pRaiz, params string[] pCaminho)
        {
            foreach (string nome in pCaminho)
                pRaiz = pRaiz == null ? null : pRaiz.Element(nome);
            return pRaiz == null ? "" : pRaiz.Value.Trim();
        }

        private static decimal Decimal(string pTexto)
        {
            decimal valor;
            return decimal.TryParse(pTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out valor) ? valor : 0;
        }

        private static string Md5(string pTexto)
        {
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(pTexto))).Replace("-", "").ToLower();
        }
    }

    [XmlType(Namespace = "InvoiCy")]
    public class InvoiCy
    {
        public InvoiCyRecepcaoCabecalho Cabecalho { get; set; }
        public InvoiCyRecepcaoInformacoes Informacoes { get; set; }
        [XmlArrayItem("DadosItem", IsNullable = false)]
        public InvoiCyRecepcaoDadosItem[] Dados { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.Cabecalho", Namespace = "InvoiCy")]
    public class InvoiCyRecepcaoCabecalho
    {
        public string EmpPK { get; set; }
        public string EmpCK { get; set; }
        public string EmpCO { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.Informacoes", Namespace = "InvoiCy")]
    public class InvoiCyRecepcaoInformacoes
    {
        public string Texto { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRecepcao.DadosItem", Namespace = "InvoiCy")]
    public class InvoiCyRecepcaoDadosItem
    {
        public string Documento { get; set; }
        public string Parametros { get; set; }
    }

    [XmlType(Namespace = "InvoiCy")]
    public class Invoicyretorno
    {
        [XmlArrayItem("MensagemItem", IsNullable = false)]
        public InvoiCyRetornoMensagemItem[] Mensagem { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRetorno.MensagemItem", Namespace = "InvoiCy")]
    public class InvoiCyRetornoMensagemItem
    {
        public int Codigo { get; set; }
        public string Descricao { get; set; }
        [XmlArrayItem("DocumentosItem", IsNullable = false)]
        public InvoiCyRetornoMensagemItemDocumentosItem[] Documentos { get; set; }
    }

    [XmlType(TypeName = "InvoiCyRetorno.MensagemItem.DocumentosItem", Namespace = "InvoiCy")]
    public class InvoiCyRetornoMensagemItemDocumentosItem
    {
        public string Documento { get; set; }
    }
}
