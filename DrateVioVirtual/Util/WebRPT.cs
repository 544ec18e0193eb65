using System.Collections.Generic;
using System.Text;

namespace DrateVio.Virtual.Util
{
    /// <summary>
    /// Conversões de texto
    /// </summary>
    public static class EncodingHelper
    {
        /// <summary>
        /// Bytes do texto em UTF-8 (nulo vira vazio)
        /// </summary>
        public static byte[] StrToByteArray(string pTexto)
        {
            return Encoding.UTF8.GetBytes(pTexto ?? "");
        }
    }
}

namespace DrateVio.Virtual.Util.Structs.WebRPT
{
    /// <summary>
    /// Parâmetro do relatório (nome no RPT e valor)
    /// </summary>
    public class Param
    {
        public string Nome { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Arquivo a gerar (PDF, ou texto quando o nome tem .txt) com seus parâmetros
    /// </summary>
    public class ImpItem
    {
        public string NomePDF { get; set; }
        public List<Param> ParamList { get; set; }
    }

    /// <summary>
    /// Conexão do relatório com o banco
    /// </summary>
    public class ConexaoBD
    {
        public string Servidor { get; set; }
        public string Porta { get; set; }
        public string Banco { get; set; }
        public string Usuario { get; set; }
        public string Senha { get; set; }
    }

    /// <summary>
    /// Relatório (RPT) e os arquivos a gerar a partir dele
    /// </summary>
    public class Rpt
    {
        public string Nome { get; set; }
        public byte[] arquivoRPT { get; set; }
        public string caminhoRPT { get; set; }
        public ConexaoBD conexaoBD { get; set; }
        public List<ImpItem> ImpList { get; set; }
    }

    /// <summary>
    /// Solicitação de impressão
    /// </summary>
    public class SolicImp
    {
        public string Versao { get; set; }
        public List<Rpt> RptList { get; set; }
    }

    /// <summary>
    /// Arquivo gerado
    /// </summary>
    public class RetImpList
    {
        public string NomeArquivoGerado { get; set; }
        public byte[] ArquivoGerado { get; set; }
        public long QuantidadeRegistro { get; set; }
    }

    /// <summary>
    /// Retorno da solicitação de impressão
    /// </summary>
    public class RetSolicImp
    {
        public string Versao { get; set; }
        public Situacaoprocessamento SituacaoProcessamento { get; set; }
        public string MensagemResposta { get; set; }
        public List<RetImpList> retimplist { get; set; }
    }

    public enum Situacaoprocessamento { Falha, Sucesso }
}
