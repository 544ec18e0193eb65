/*
 * Data shapes exchanged with the collection and delivery app: the occurrence catalogue, results of
 * syncing an occurrence and of vehicle departure and arrival, the driver's open manifest with its
 * CT-e documents and their invoices, a parameter lookup, and the occurrence record sent from the
 * device. Dates travel as plain strings in day/month/year form, not as DateTime values.
 */
using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaColetaEntrega
{
    /// <summary>
    /// Tipo de ocorrência do cadastro de ocorrências (tabela ocorrencia)
    /// </summary>
    public class Ocorrencia
    {
        public int codigo { get; set; }
        public string descricao { get; set; }
    }

    /// <summary>
    /// sucesso and mensagem are declared directly on each result here, not inherited from a shared
    /// base as in the chat types.
    /// </summary>
    public class RetornoRetornarCadastroOcorrencia
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        public List<Ocorrencia> ocorrencias { get; set; }
    }
}

namespace DrateVio.Virtual.Types.AvaColetaEntrega
{
    public class RetornoSincronizarOcorrencia
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        /// <summary>Identificador da ocorrência gravada</summary>
        public int codigo { get; set; }
    }

    /// <summary>
    /// Nota fiscal de um conhecimento do manifesto
    /// </summary>
    public class NotaFiscalManifesto
    {
        public string cnpjCpfCodigoEmissor { get; set; }
        public int numero { get; set; }
        public string serie { get; set; }
        public string dtEmissao { get; set; }
        public string chaveAcesso { get; set; }
    }

    /// <summary>
    /// Conhecimento (CT-e) da composição do manifesto
    /// </summary>
    public class DocumentoManifesto
    {
        public int filial { get; set; }
        public int unidade { get; set; }
        public int diferenciadorNumero { get; set; }
        public int serie { get; set; }
        public long numero { get; set; }
        public string dtEmissao { get; set; }
        public string chaveAcesso { get; set; }
        public string remetente { get; set; }
        public string destinatario { get; set; }
        public string nomeDestinatario { get; set; }
        /// <summary>
        /// Each document carries its own invoice list, so a manifest result nests as manifest, then
        /// documentos, then notas.
        /// </summary>
        public List<NotaFiscalManifesto> notas { get; set; }
    }

    public class RetornoRetornarDocumentosComposicaoManifesto
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        /// <summary>Número do manifesto em aberto do motorista</summary>
        public long manifesto { get; set; }
        public string veiculo { get; set; }
        public List<DocumentoManifesto> documentos { get; set; }
    }

    /// <summary>
    /// Same shape as RetornoSincronizarOcorrencia: a flag, a message and a numeric code.
    /// </summary>
    public class RetornoSaidaChegadaVeiculo
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
        public int codigo { get; set; }
    }

    /// <summary>
    /// Valor de um parâmetro do AvaMobile para o motorista (devolvido como XML)
    /// </summary>
    public class RetornoVerificaParametro
    {
        /// <summary>
        /// encontrado reports whether the parameter was found, separately from its valor.
        /// </summary>
        public bool encontrado { get; set; }
        public string parametro { get; set; }
        public string valor { get; set; }
    }
}

namespace DrateVio.Virtual.Types.AvaMobile.AvaColetaEntrega
{
    /// <summary>
    /// Ocorrência de coleta/entrega enviada pelo dispositivo
    /// </summary>
    public class InserirOcorrencia
    {
        /// <summary>
        /// pGrupo through pNumero identify the document the occurrence belongs to, in the same
        /// fields as filial, unidade, diferenciadorNumero, serie and numero of DocumentoManifesto.
        /// </summary>
        public int pGrupo { get; set; }
        public int pEmpresa { get; set; }
        public int pFilial { get; set; }
        public int pUnidade { get; set; }
        public int pDiferenciadornumero { get; set; }
        public int pSerie { get; set; }
        public int pNumero { get; set; }
        public string pVeiculo { get; set; }
        public string pMotorista { get; set; }
        /// <summary>dd/MM/yyyy HH:mm:ss</summary>
        public string pDataOcorrencia { get; set; }
        /// <summary>
        /// pNota, pCnpjCpfCodigoEmissor and pDtEmissao correspond to numero, cnpjCpfCodigoEmissor
        /// and dtEmissao of NotaFiscalManifesto.
        /// </summary>
        public int pNota { get; set; }
        public int pOcorrencia { get; set; }
        /// <summary>
        /// Latitude and longitude are decimal, so the coordinates keep the exact digits they were
        /// given instead of being rounded to binary floating point.
        /// </summary>
        public decimal pLatitude { get; set; }
        public decimal pLongitude { get; set; }
        /// <summary>1 = entregue</summary>
        public int pEntregue { get; set; }
        public int pTipoDocumento { get; set; }
        public string pChaveAcesso { get; set; }
        public string pObservacao { get; set; }
        public double pAltura { get; set; }
        public double pLargura { get; set; }
        public double pComprimento { get; set; }
        public int pQuantidade { get; set; }
        /// <summary>1 = possui imagem</summary>
        public int pPossuiImagem { get; set; }
        public string pCnpjCpfCodigoEmissor { get; set; }
        /// <summary>Emissão da nota fiscal, dd/MM/yyyy</summary>
        public string pDtEmissao { get; set; }
    }
}
