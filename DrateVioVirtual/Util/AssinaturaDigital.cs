using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Forma da assinatura: Signed = assinatura envelopada (XMLDSig) dentro do elemento assinado
    /// </summary>
    public enum TipoAssinatura { Signed }

    /// <summary>
    /// Algoritmo de resumo e de assinatura (RSA)
    /// </summary>
    public enum TipoAlgoritmoAssinatura { sha256 }

    /// <summary>
    /// Assinatura digital de documentos XML com o certificado do contribuinte
    /// </summary>
    public class AssinaturaDigital
    {
        /// <summary>
        /// Assina cada elemento pTag do documento: a referência é o elemento que tem o atributo pAtributoId (o próprio pTag ou seu
        /// primeiro filho), e a assinatura (RSA-SHA256, resumo SHA-256, C14N) é acrescentada como último filho de pTag.
        /// Com pIncluirCertificado, o certificado vai em KeyInfo/X509Data.
        /// </summary>
        public XmlDocument AssinaDocumento(X509Certificate2 pCertificado, string pTag, XmlDocument pDocumento, TipoAssinatura pTipo, bool pIncluirCertificado, string pAtributoId,
            TipoAlgoritmoAssinatura pAlgoritmo)
        {
            foreach (XmlElement elemento in pDocumento.GetElementsByTagName(pTag).Cast<XmlElement>().ToList())
            {
                XmlElement assinado = elemento.HasAttribute(pAtributoId) ? elemento : elemento.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.HasAttribute(pAtributoId));
                if (assinado == null)
                    throw new Exception(string.Format("O elemento {0} não tem o atributo {1} para assinar.", pTag, pAtributoId));
                SignedXml assinatura = new SignedXml(pDocumento) { SigningKey = pCertificado.GetRSAPrivateKey() };
                assinatura.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NTransformUrl;
                assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
                Reference referencia = new Reference("#" + assinado.GetAttribute(pAtributoId)) { DigestMethod = SignedXml.XmlDsigSHA256Url };
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                if (pIncluirCertificado)
                {
                    assinatura.KeyInfo = new KeyInfo();
                    assinatura.KeyInfo.AddClause(new KeyInfoX509Data(pCertificado));
                }
                assinatura.ComputeSignature();
                elemento.AppendChild(pDocumento.ImportNode(assinatura.GetXml(), true));
            }
            return pDocumento;
        }
    }
}
