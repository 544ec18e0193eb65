/*
 * Talks to the Pamcard transactional SOAP service for one group and company. The constructor reads
 * the connection settings from pef_configuracao and, when a certificate path is set, loads the
 * client certificate. TransmiteArquivoPEF sets the request context and can replace the
 * contracting-party fields. It then hands the request to Executar, which builds the SOAP envelope,
 * posts it and returns the deserialized return element. The caller gets back the response
 * key/value fields mapped onto RetornoPamcard, together with both envelopes, which SaveXmlPEF can
 * write to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.PEF;
using DrateVio.Virtual.Types.PEF.GPSPamcary;
using DrateVio.Virtual.Types.PEF.GPSPamcary.Enums;

namespace DrateVio.Virtual.BLL.PEF.GPSPamcary
{
    /// <summary>
    /// Cliente do WSTransacional da Pamcard (operação execute: contexto e campos chave/valor), com a configuração da empresa
    /// </summary>
    public class Pamcard : IDisposable
    {
        /// <summary>
        /// Filled once by the constructor; Executar reads the URL from it, and TransmiteArquivoPEF
        /// and SaveXmlPEF read the contractor CNPJ and the XML folder.
        /// </summary>
        public ConfiguracaoPamcard Configuracao { get; private set; }

        /// <summary>
        /// Serves both as the namespace of the execute element and as the prefix of the SOAPAction
        /// header, so the two stay consistent.
        /// </summary>
        private const string Ns = "http://webservice.pamcard.jee.pamcary.com.br/";
        /// <summary>
        /// Stays null when no certificate path is configured, and Executar then sends the request
        /// without a client certificate.
        /// </summary>
        private X509Certificate2 certificado;

        /// <summary>
        /// Forwards to the full constructor with filial and unidade set to zero.
        /// </summary>
        public Pamcard(AvaConnection pConexao, TipoIntegracao pTipo, int pGrupo, int pEmpresa, long pSequenciaPEF)
            : this(pConexao, pTipo, pGrupo, pEmpresa, 0, 0, pSequenciaPEF) { }

        /// <summary>
        /// Carrega a configuração da empresa; filial, unidade e sequência identificam a operação (1 quando não há contrato)
        /// </summary>
        public Pamcard(AvaConnection pConexao, TipoIntegracao pTipo, int pGrupo, int pEmpresa, int pFilial, int pUnidade, long pSequenciaPEF)
        {
            // Only the first row read is used if several rows match the group and company.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(pConexao,
                "SELECT * FROM pef_configuracao WHERE grupo = @p0 AND empresa = @p1", pGrupo, pEmpresa);
            // Without a configuration row the client cannot be built, so construction fails here
            // rather than at send time.
            if (!dr.Read())
                throw new Exception("Configuração da Pamcard não encontrada para o grupo " + pGrupo + " e empresa " + pEmpresa + ".");
            Configuracao = new ConfiguracaoPamcard
            {
                Url = Convert.ToString(dr["url"]),
                Certificado = Convert.ToString(dr["certificado"]),
                SenhaCertificado = Convert.ToString(dr["senhacertificado"]),
                Versao = Convert.ToInt32(dr["versao"]),
                CnpjContratante = Convert.ToString(dr["cnpjcontratante"]),
                PastaXml = dr["pastaxml"] == DBNull.Value ? Path.Combine(Path.GetTempPath(), "PEF") : Convert.ToString(dr["pastaxml"])
            };
            // The certificate is loaded only when a path is stored, so an empty column means
            // requests go without client authentication.
            if (Configuracao.Certificado != "")
                certificado = new X509Certificate2(Configuracao.Certificado, Configuracao.SenhaCertificado);
        }

        /// <summary>
        /// Envia a requisição no contexto dado (com pContratante, identificada pelo CNPJ do contratante) e interpreta a resposta.
        /// Recusas da administradora voltam nas mensagens; só falhas de comunicação lançam exceção.
        /// </summary>
        public RetornoPamcard TransmiteArquivoPEF(int pGrupo, int pEmpresa, RequisicaoPamcard pRequisicao, Context pContexto, bool pContratante)
        {
            // The context string travels inside the serialized request, so it must be set before
            // Executar serializes it.
            pRequisicao.Contexto = pContexto.ToString();
            if (pContratante)
            {
                // Removes any contracting-party keys the caller put in, so the document pair is
                // never sent twice.
                pRequisicao.Campos.RemoveAll(x => x.key.StartsWith("viagem.contratante."));
                // Inserting at positions 0 and 1 puts the configured contractor's document type
                // and number at the head of the field list.
                pRequisicao.Campos.Insert(0, new CampoPamcard { key = "viagem.contratante.documento.tipo", value = "1" });
                pRequisicao.Campos.Insert(1, new CampoPamcard { key = "viagem.contratante.documento.numero", value = Configuracao.CnpjContratante });
            }
            // MensagemCompleta starts as an empty string so the += appends below build on it
            // directly.
            RetornoPamcard retorno = new RetornoPamcard { Mensagens = new List<MensagemRetorno>(), MensagemCompleta = "" };
            RespostaPamcard resposta = Executar(pRequisicao, retorno);
            // A response with no fields yields an empty result instead of a
            // NullReferenceException.
            foreach (CampoPamcard campo in resposta.Campos ?? new List<CampoPamcard>())
            {
                // Keys not listed here are ignored. A key that repeats overwrites the earlier
                // value, except message codes, which each add a new entry.
                switch (campo.key)
                {
                    case "mensagem.codigo": retorno.Mensagens.Add(new MensagemRetorno { CodigoErroAdministradora = campo.value }); break;
                    // A description is attached to the most recent code, so it must follow one; a
                    // description before any code makes Last() throw. Every description is also
                    // appended to MensagemCompleta followed by CRLF.
                    case "mensagem.descricao":
                        retorno.Mensagens.Last().Descricao = campo.value;
                        retorno.MensagemCompleta += campo.value + "\r\n";
                        break;
                    case "viagem.status": retorno.StatusViagemConsultada = campo.value; break;
                    case "viagem.parcela.status.id": retorno.StatusParcelaConsultada = campo.value; break;
                    case "viagem.parcela.data.pagamento":
                        // The payment date must match day/month/year with 24-hour time exactly, or
                        // ParseExact throws a FormatException.
                        retorno.DataPagamentoParcela = DateTime.ParseExact(campo.value, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture); break;
                    case "viagem.antt.ciot.numero": retorno.NumeroCIOT = campo.value; break;
                    case "viagem.id": retorno.IdViagemAdministradora = campo.value; break;
                    case "viagem.pedagio.valor": retorno.PedagioValor = campo.value; break;
                    case "viagem.antt.nome": retorno.AnttNome = campo.value; break;
                    case "viagem.antt.rntrc.situacao": retorno.AnttRntrcSituacao = campo.value; break;
                    case "viagem.antt.rntrc.validade": retorno.AnttRntrcValidade = campo.value; break;
                    case "viagem.antt.rntrc.tipo": retorno.AnttRntrcTipo = campo.value; break;
                    case "viagem.antt.rntrc.equiparado.tac": retorno.AnttRntrcEquiparadoTac = campo.value; break;
                    case "viagem.favorecido.nome": retorno.FavorecidoNome = campo.value; break;
                    case "viagem.favorecido.documento.numero": retorno.FavorecidoDocumentoNumero = campo.value; break;
                    case "viagem.tag.numero": retorno.TagRetorno = campo.value; break;
                    case "viagem.rota.id": retorno.RotaID = campo.value; break;
                }
            }
            return retorno;
        }

        /// <summary>
        /// Grava os XMLs de envio e retorno na pasta configurada como Contexto_Sufixo_envio.xml / _retorno.xml
        /// </summary>
        public void SaveXmlPEF(Context pContexto, string pSufixo, string pArquivoEnvio, string pArquivoRetorno)
        {
            // Creating a folder that already exists does nothing, so repeated calls are harmless.
            Directory.CreateDirectory(Configuracao.PastaXml);
            // For a suffix "123", the files are named from pContexto's string form, then
            // "_123_envio.xml" and "_123_retorno.xml".
            string nome = Path.Combine(Configuracao.PastaXml, pContexto + "_" + pSufixo);
            // A null envelope still produces a file, which is left empty.
            File.WriteAllText(nome + "_envio.xml", pArquivoEnvio ?? "");
            File.WriteAllText(nome + "_retorno.xml", pArquivoRetorno ?? "");
        }

        /// <summary>
        /// Chama execute(arg0) por SOAP 1.1; guarda em pRetorno os envelopes de envio e de retorno. Um SOAP Fault vira exceção.
        /// </summary>
        private RespostaPamcard Executar(RequisicaoPamcard pRequisicao, RetornoPamcard pRetorno)
        {
            // The envelope is opened by hand, and the serialized request is written into the
            // builder between this opening and the closing tags added below.
            StringBuilder envio = new StringBuilder("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><p:execute xmlns:p=\"" + Ns + "\">");
            // Mapping the empty prefix to the empty namespace stops the serializer from adding
            // xsi/xsd namespace declarations to arg0.
            XmlSerializerNamespaces semPrefixos = new XmlSerializerNamespaces();
            semPrefixos.Add("", "");
            // The XML declaration is omitted because the fragment sits inside the envelope, where
            // a declaration would make the document ill-formed.
            using (XmlWriter xw = XmlWriter.Create(envio, new XmlWriterSettings { OmitXmlDeclaration = true }))
                new XmlSerializer(typeof(RequisicaoPamcard), new XmlRootAttribute("arg0") { Namespace = "" }).Serialize(xw, pRequisicao, semPrefixos);
            // The finished envelope is stored on the result so the caller can persist exactly what
            // was sent.
            pRetorno.ArquivoEnvio = envio.Append("</p:execute></soap:Body></soap:Envelope>").ToString();
            HttpWebRequest http = (HttpWebRequest)WebRequest.Create(Configuracao.Url);
            http.Method = "POST";
            http.ContentType = "text/xml; charset=utf-8";
            // SOAP 1.1 expects the SOAPAction header value to be quoted.
            http.Headers.Add("SOAPAction", "\"" + Ns + "execute\"");
            if (certificado != null)
                http.ClientCertificates.Add(certificado);
            // The body is encoded as UTF-8 to match the charset declared in ContentType.
            byte[] corpo = Encoding.UTF8.GetBytes(pRetorno.ArquivoEnvio);
            using (Stream s = http.GetRequestStream())
                s.Write(corpo, 0, corpo.Length);
            HttpWebResponse resposta;
            try
            {
                resposta = (HttpWebResponse)http.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                resposta = (HttpWebResponse)ex.Response;
            }
            using (StreamReader leitor = new StreamReader(resposta.GetResponseStream()))
                pRetorno.ArquivoRetorno = leitor.ReadToEnd();
            XmlDocument xml = new XmlDocument();
            xml.LoadXml(pRetorno.ArquivoRetorno);
            // A successful reply is found by its first element named "return"; anything else is
            // treated as a fault.
            XmlNode retorno = xml.GetElementsByTagName("return").Cast<XmlNode>().FirstOrDefault();
            if (retorno == null)
                throw new Exception("Pamcard: " + (xml.GetElementsByTagName("faultstring").Cast<XmlNode>().FirstOrDefault()?.InnerText ?? "resposta inválida"));
            // The node is deserialized with a namespace-free "return" root, matching how arg0 was
            // serialized.
            return (RespostaPamcard)new XmlSerializer(typeof(RespostaPamcard), new XmlRootAttribute("return") { Namespace = "" }).Deserialize(new XmlNodeReader(retorno));
        }

        public void Dispose()
        {
        }
    }
}
