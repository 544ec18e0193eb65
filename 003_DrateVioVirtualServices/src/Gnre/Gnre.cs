/*
 * Checks a stored electronic-document lot and passes its single freight document (conhecimento) to
 * a state-specific GNRE processor, returning a RetornoWSDrateVio. ProcessarLote loads the lot, its
 * items and the linked conhecimento. It then loads the GNRE parametrization for the collection
 * state and the group/company parameters, and stops at the first rule that fails. A switch on the
 * collection state picks GnreRJ or GnrePE, and both receive the objects loaded here. Every
 * exception, validation failures included, becomes the returned object instead of propagating.
 * Static helpers work out a due date, pick a SEFAZ product code and deserialize XML nodes into
 * typed objects.
 */
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.Dratevioi;
using System;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace DrateVio.Virtual.Services.Gnre
{
    public class Gnre:BaseObject
    {
        /// <summary>
        /// Connection passed to every BLL lookup and to the state processors; the parameterless
        /// constructor leaves it unset.
        /// </summary>
        AvaConnection conexao;

        /// <summary>
        /// pGrupo and pEmpresa are accepted but not stored; only the connection is kept.
        /// </summary>
        public Gnre(AvaConnection pConexao, int pGrupo, int pEmpresa)
        {
            this.conexao = pConexao;
        }

        public Gnre(AvaConnection pConexao)
        {
            this.conexao = pConexao;
        }

        public Gnre() : base()
        {

        }

        /// <summary>
        /// Each check below throws an Exception whose message is meant for the caller, and the
        /// catch at the end turns it into the return value. The order matters because each step
        /// uses the objects loaded by the steps before it.
        /// </summary>
        public RetornoWSDrateVio ProcessarLote(int pGrupo, int pEmpresa, String pUF, int pTipoDocumento, long pNumeroLote)
        {
            RetornoWSDrateVio retorno = new RetornoWSDrateVio();

            try
            {
                var lote = new BLL.DocumentoEletronicoLote(this.conexao).Select(
                    pGrupo, 
                    pEmpresa, 
                    pUF, 
                    pTipoDocumento, 
                    pNumeroLote);

                // The lookup signals "not found" with a lot whose NumeroLote is 0, not with null.
                if (lote.NumeroLote == 0)
                {
                    throw new Exception(String.Format(
                        "Lote de número {0} não encontrado."
                        , pNumeroLote));
                }

                if (lote.Situacao == (int)DocumentoEletronicoLote.DOCUMENTOELETRONICO_LOTE_STATUS_ENUM.IMPRESSO)
                {
                    throw new Exception(String.Format(
                        "O lote {0} não pode ser transmitido pois sua situação é \"Impresso\""
                        , lote.NumeroLote));
                }

                // Itens do lote
                var itensLote = new BLL.DocumentoEletronicoLote_Documento(this.conexao).Select(
                    pGrupo,
                    pEmpresa,
                    pUF,
                    pTipoDocumento,
                    pNumeroLote);

                // A GNRE lot must hold exactly one item, so zero items and two or more items are
                // both rejected.
                if (itensLote.Count == 0)
                {
                    throw new Exception(String.Format(
                        "O lote de número {0} não possui itens a serem processados."
                        , pNumeroLote));
                }
                else 
                    if (itensLote.Count > 1)
                    {
                        throw new Exception(String.Format(
                        "O lote de número {0} possui mais de um item, o processamento de GNRE permite apenas um CTE por lote."
                        , pNumeroLote));
                    }

                var item = itensLote.FirstOrDefault();

                // After the count check exactly one item remains, so this branch guards a case
                // that should not occur.
                if (item == null)
                {
                    throw new Exception(String.Format(
                        "Houve um erro inesperado no processamento do lote, {0}, favor avisar o administrador do sistema."
                        , pNumeroLote));
                }

                // The document key fields are nullable, and .Value on a null one throws
                // InvalidOperationException. The catch below turns that into an error result.
                var cte = new BLL.Conhecimento(this.conexao).Select(
                    item.Grupo, 
                    item.Empresa, 
                    item.FilialDocumento.Value,
                    item.UnidadeDocumento.Value, 
                    item.DiferenciadorNumeroDocumento.Value, 
                    item.SerieDocumento.Value, 
                    item.NumeroSequenciaDocumento.Value);

                // As with the lot, a conhecimento with Numero 0 means no match.
                if (cte.Numero == 0)
                {
                    throw new Exception(String.Format(
                        "Não foi possível localizar um conhecimento vinculado ao lote {0} com o número {1}."
                        , pNumeroLote, item.NumeroSequenciaDocumento));
                }

                // A GNRE is only issued for a positive out-of-state ICMS amount, so zero and
                // negative values are rejected.
                if (cte.ValorICMSOutraUF <= 0)
                {
                    throw new Exception(String.Format(
                        "O conhecimento {0} não possui Valor de ICMS de Outra UF a ser recolhido."
                        , cte.Numero));
                }

                // Leva-se em consideração a UF de coleta porque o ICMS lançado no CT-e
                // tem que ser recolhido na UF de coleta.

                var parametrizacao = new BLL.Dratevioi.Gnre_Parametrizacao(this.conexao)
                    .SelectByUF(cte.UfColeta, cte.PaisColeta);

                if (parametrizacao == null)
                {
                    throw new Exception(String.Format(
                        "Não há parâmetro de emissão de GNRE para o estado {0}."
                        , cte.UfColeta));
                }

                // An empty or whitespace-only creditor CNPJ/CPF/code counts as missing.
                if (parametrizacao.CnpjCpfCodigoCredor == null ||
                    parametrizacao.CnpjCpfCodigoCredor.Trim() == "")
                {
                    throw new Exception(String.Format(
                        "Não há parâmetro de credor para emissão de GNRE no estado {0}."
                        , cte.UfColeta));
                }

                // The group/company parameters are looked up by parametrization id plus the
                // conhecimento's group, company, branch and unit.
                var parametroGrupoEmpresa = new BLL.Dratevioi.Gnre_Parametrizacao_Grupo_Empresa(this.conexao)
                    .SelectByIdParametrizacaoGrupoEmpresa(parametrizacao.id, cte.Grupo, cte.Empresa, cte.Filial, cte.Unidade);

                if (parametroGrupoEmpresa == null)
                {
                    throw new Exception(String.Format(
                        "Não há parâmetro de emissão de GNRE para o Grupo: {0} e Empresa: {1} no estado: {2}" 
                        ,cte.Grupo, cte.Empresa, cte.UfColeta));
                }

                // The accounting history code and the account (Reduzido) are both required before
                // any processor runs.
                if (parametroGrupoEmpresa.CodigoHistorico == null)
                {
                    throw new Exception(String.Format(
                        "Não há parâmetro de Histórico contábil definido para a emissão de GNRE para o Grupo: {0} e Empresa: {1} no Estado: {2}."
                        , cte.Grupo, cte.Empresa, cte.UfColeta));
                }

                if (parametroGrupoEmpresa.Reduzido == null)
                {
                    throw new Exception(String.Format(
                        "Não há parâmetro de Conta Contábil definido para a emissão de GNRE para o Grupo: {0} e Empresa: {1} no Estado: {2}."
                        , cte.Grupo, cte.Empresa, cte.UfColeta));
                }

                // Switches on the collection state rather than on the state parameter, and the
                // default message reports that state. The two can differ, because the lot is
                // selected by pUF and the settings above come from UfColeta.
                switch (cte.UfColeta)
                {
                    case "RJ":
                        retorno = new RJ.GnreRJ(this.conexao)
                            .ProcessarLote(lote, item, cte, parametrizacao, parametroGrupoEmpresa);
                        break;

                    case "AC":
                    case "AL":
                    case "AM":
                    case "AP":
                    case "BA":
                    case "CE":
                    case "DF":
                    case "GO":
                    case "MA":
                    case "MG":
                    case "MS":
                    case "PA":
                    case "PB":
                    case "PE":
                    case "PI":
                    case "PR":
                    case "RN":
                    case "RO":
                    case "RR":
                    case "RS":
                    case "SC":
                    case "SE":
                    case "TO":
                        // Every listed state except RJ shares the PE processor.
                        retorno = new PE.GnrePE(this.conexao)
                            .ProcessarLote(lote, item, cte, parametrizacao, parametroGrupoEmpresa);
                        break;

                    default:
                        // States not listed, such as SP, ES or MT, reach this branch. The
                        // NotImplementedException is caught below like any other failure.
                        throw new NotImplementedException(String.Format("Método \"{0}\"{1}{2}",
                            "ProcessarGnre", " não homologado para a UF ", cte.UfColeta));
                }
            }
            catch (Exception ex)
            {
                // The result is built from the exception, so callers read failures from the return
                // object instead of catching them.
                retorno = new RetornoWSDrateVio(ex);
            }

            return retorno;
        }

        #region Métodos estáticos
        /// <summary>
        /// With DIASCORRIDOS the due date is now plus ValorTipoVencimentoGnre days, and the time of
        /// day is kept. With DIASMES it is that day of next month at midnight. When the value is
        /// null or the type matches neither, the result is the current moment.
        /// </summary>
        internal static DateTime CalculaVencimentoGnre(Gnre_Parametrizacao_Grupo_Empresa gnre_Parametrizacao_Grupo_Empresa)
        {
            DateTime vencimento = DateTime.Now;

            if (gnre_Parametrizacao_Grupo_Empresa.ValorTipoVencimentoGnre != null &&
                gnre_Parametrizacao_Grupo_Empresa.IdTipoVencimentoGnre == (int)Gnre_Parametrizacao_Grupo_Empresa.TIPO_VENCIMENTO_GNRE.DIASCORRIDOS)
            {
                vencimento = DateTime.Now.AddDays((double)gnre_Parametrizacao_Grupo_Empresa.ValorTipoVencimentoGnre);
            }
            else if (gnre_Parametrizacao_Grupo_Empresa.ValorTipoVencimentoGnre != null &&
                gnre_Parametrizacao_Grupo_Empresa.IdTipoVencimentoGnre == (int)Gnre_Parametrizacao_Grupo_Empresa.TIPO_VENCIMENTO_GNRE.DIASMES)
            {
                // AddMonths clamps the day itself, so on 31 January the result falls in February
                // and not in March.
                vencimento = DateTime.Now.AddMonths(1);
                // The configured day is capped at the month's length. For example, a value of 31
                // when next month is April gives 30.
                int dia = Math.Min((int)gnre_Parametrizacao_Grupo_Empresa.ValorTipoVencimentoGnre,
                    DateTime.DaysInMonth(vencimento.Year, vencimento.Month));
                vencimento = new DateTime(vencimento.Year, vencimento.Month, dia);
            }

            return vencimento;
        }

        /// <summary>
        /// Returns the parametrization's default product code, replaced by the code of the first
        /// NCM row that matches this conhecimento when that row has one. Returns null when neither
        /// is set.
        /// </summary>
        public static long? GetCodigoProdutoSefaz(AvaConnection conexao, Gnre_Parametrizacao gnre_Parametrizacao, Conhecimento conhecimento)
        {
            long? codigoProdutoSefaz = null;

            if (gnre_Parametrizacao.CodigoProdutoPadrao != null &&
                gnre_Parametrizacao.CodigoProdutoPadrao.Trim() != "")
            {
                // long.Parse throws FormatException when the stored code is not numeric.
                codigoProdutoSefaz = long.Parse(gnre_Parametrizacao.CodigoProdutoPadrao);
            }

            // Código sefaz para o NCM.
            var gnreParamNCM = new BLL.Dratevioi.Gnre_Parametrizacao_NCM(conexao)
                .SelectByConhecimento(gnre_Parametrizacao.id, conhecimento.Grupo, conhecimento.Empresa,
                    conhecimento.Filial, conhecimento.Unidade, conhecimento.DiferenciadorNumero,
                    conhecimento.Serie, conhecimento.Numero)
                .FirstOrDefault();

            if (gnreParamNCM != null &&
                gnreParamNCM.CodigoProdutoSEFAZ != null &&
                gnreParamNCM.CodigoProdutoSEFAZ.Trim() != "")
            {
                codigoProdutoSefaz = long.Parse(gnreParamNCM.CodigoProdutoSEFAZ);
            }

            return codigoProdutoSefaz;
        }

        /// <summary>
        /// Deserializes a single XmlNode into T by writing its OuterXml to a memory stream and
        /// reading it back with an XmlSerializer built for T.
        /// </summary>
        public static T ConvertNode<T>(XmlNode node) where T : class
        {
            MemoryStream memStream = new MemoryStream();
            StreamWriter swStream = new StreamWriter(memStream);

            swStream.Write(node.OuterXml);
            // Flush pushes the buffered text from the StreamWriter into memStream; without it the
            // stream could be empty or truncated.
            swStream.Flush();
            // Writing leaves the position at the end, so it is rewound before reading.
            memStream.Position = 0;

            XmlSerializer headerSerializer = new XmlSerializer(typeof(T));

            // DTD processing is prohibited and no resolver is set, so an embedded DTD causes an
            // XmlException instead of being processed.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(memStream, settings))
            {
                // The "as" cast returns null instead of throwing when the deserialized object is
                // not a T.
                return headerSerializer.Deserialize(reader) as T;
            }
        }
        #endregion
    }
}
