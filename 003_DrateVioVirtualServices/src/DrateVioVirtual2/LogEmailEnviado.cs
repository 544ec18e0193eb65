/*
 * Builds and stores the e-mail attachments for one sent-mail log record. GerarAnexo reads the
 * record and loads the freight bill or invoice that the record's access key points to. It exports
 * that document's XML and asks GerarDACTeDANFe for its printed PDF. GerarDACTeDANFe gathers the
 * report parameters, the report form named by the unit's parameters and the database connection
 * details. It sends them to the WebRPT print service and returns the first generated file. Both
 * files then replace the record's earlier attachments inside one transaction on the log record's
 * connection.
 */
using DrateVio.Virtual.Types.DrateVioVirtual2;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;

namespace DrateVio.Virtual.Services.DrateVioVirtual2
{
	public class LogEmailEnviado : DrateVio.Virtual.BLL.BaseBLL
    {
        #region Construtor
        private String chaveAcessoWS;

        public LogEmailEnviado(AvaConnection pConexao, String pChaveAcessoWS)
            : base(pConexao)
        {
            this.chaveAcessoWS = pChaveAcessoWS;
        }
        #endregion

        /// <summary>
        /// Takes the Sequencia key of a LogEmailEnviado record and returns null; its work is the
        /// pair of attachment rows it stores. Failures surface as exceptions: a missing record, an
        /// empty IdentificadorDocumento, a type other than freight bill or invoice, or any error in
        /// export, PDF generation or saving.
        /// </summary>
        public RetornoDrateVioVirtual2Simples GerarAnexo(Int32 pSequencia)
        {
            using (DrateVio.Virtual.BLL.LogEmailEnviado Logemailenviado_Bll = new BLL.LogEmailEnviado(this.Conexao))
            {
                DrateVio.Virtual.Types.LogEmailEnviado Logemailenviado_Types = Logemailenviado_Bll.Select(pSequencia);

                // Select does not signal absence by null here: a record whose Sequencia is 0 is
                // taken as not found.
                if (Logemailenviado_Types.Sequencia == 0)
                {
                    throw new Exception("Registro na tabela \"LogEmailEnviado\" não encontrado.");
                }
                else if (String.IsNullOrEmpty(Logemailenviado_Types.IdentificadorDocumento))
                {
                    throw new Exception("Campo \"IdentificadorDocumento\" não definido.");
                }
                else
                {
                    // TipoDocumento is nullable, and .Value throws if the record has none. The
                    // enum value chosen here drives both switches below and the PDF step.
                    Types.Enums.TipoDocumento enumTipoDocumento = Types.Enums.TipoDocumento.None.EnumValueOf<Types.Enums.TipoDocumento>(Logemailenviado_Types.TipoDocumento.Value);
                    Object documento = null;
                    switch (enumTipoDocumento)
                    {
                        case Types.Enums.TipoDocumento.Conhecimento:
                            using (DrateVio.Virtual.BLL.Conhecimento Conhecimento_Bll = new BLL.Conhecimento(this.Conexao))
                            {
                                // The document is selected by the access key the log record holds.
                                documento = Conhecimento_Bll.Select(ChaveAcessoCTe: Logemailenviado_Types.IdentificadorDocumento);
                            }
                            break;
                        case Types.Enums.TipoDocumento.NotaFiscal:
                            using (DrateVio.Virtual.BLL.NotaFiscalSaida NotaFiscal_Bll = new BLL.NotaFiscalSaida(this.Conexao))
                            {
                                // Same as the freight bill branch: the log record's access key.
                                documento = NotaFiscal_Bll.Select(ChaveAcessoNFe: Logemailenviado_Types.IdentificadorDocumento);
                            }
                            break;
                        default:
                            throw new Exception("Tipo de documento não disponível para gerar os anexos.");
                    }

                    // Only the invoice type gets the "nfe" suffix and every other type gets "cte",
                    // so an invoice with key K yields "K-nfe.xml" and a freight bill "K-cte.xml".
                    // Other types never reach this line, because the switch above throws for them.
                    String nomeArquivoXml = String.Format("{0}-{1}.xml", Logemailenviado_Types.IdentificadorDocumento, Logemailenviado_Types.TipoDocumento == (Int32)Types.Enums.TipoDocumento.NotaFiscal ? "nfe" : "cte");
                    String pArquivoXml = null;
                    // No default branch is needed here, since the first switch already rejected
                    // every other type.
                    switch (enumTipoDocumento)
                    {
                        case Types.Enums.TipoDocumento.Conhecimento:
                            using (CTe.ArquivoXml Cte_ArquivoXml_Ser = new CTe.ArquivoXml(this.Conexao))
                            {
                                pArquivoXml = Cte_ArquivoXml_Ser.ExportXml(Logemailenviado_Types.IdentificadorDocumento);
                            }
                            break;
                        case Types.Enums.TipoDocumento.NotaFiscal:
                            using (NFe.ArquivoXml NFe_ArquivoXml_Ser = new NFe.ArquivoXml(this.Conexao))
                            {
                                pArquivoXml = NFe_ArquivoXml_Ser.ExportXml(Logemailenviado_Types.IdentificadorDocumento);
                            }
                            break;
                    }
                    byte[] arquivoXml = Util.EncodingHelper.StrToByteArray(pArquivoXml);

                    // The PDF is generated before the transaction opens, so a failed print request
                    // throws without touching the stored attachments.
                    Util.Structs.WebRPT.RetImpList dacteFIle = GerarDACTeDANFe(enumTipoDocumento, documento);

                    try
                    {
                        Logemailenviado_Bll.Conexao.BeginTransaction();

                        // The record's earlier attachments are deleted first and the new ones inserted
                        // after them. If any step throws, the rollback undoes all of them together.
                        Logemailenviado_Bll.DeleteAnexos(pSequencia);

                        using (DrateVio.Virtual.BLL.LogEmailEnviado_Anexo Logemailenviado_Anexo_Bll = new DrateVio.Virtual.BLL.LogEmailEnviado_Anexo())
                        {
                            DrateVio.Virtual.Types.LogEmailEnviado_Anexo Logemailenviado_Anexo_Types_xml = new DrateVio.Virtual.Types.LogEmailEnviado_Anexo();
                            // Both attachments carry the log record's Sequencia, which links them to it.
                            Logemailenviado_Anexo_Types_xml.Sequencia = pSequencia;
                            Logemailenviado_Anexo_Types_xml.NomeArquivo = nomeArquivoXml;
                            Logemailenviado_Anexo_Types_xml.ConteudoArquivo = arquivoXml;
                            Logemailenviado_Anexo_Bll.Insert(Logemailenviado_Anexo_Types_xml);

                            // The PDF attachment goes in after the XML one, with its name and
                            // bytes taken from the print service's result.
                            DrateVio.Virtual.Types.LogEmailEnviado_Anexo Logemailenviado_Anexo_Types_dacte = new DrateVio.Virtual.Types.LogEmailEnviado_Anexo();
                            Logemailenviado_Anexo_Types_dacte.Sequencia = pSequencia;
                            Logemailenviado_Anexo_Types_dacte.NomeArquivo = dacteFIle.NomeArquivoGerado;
                            Logemailenviado_Anexo_Types_dacte.ConteudoArquivo = dacteFIle.ArquivoGerado;
                            Logemailenviado_Anexo_Bll.Insert(Logemailenviado_Anexo_Types_dacte);
                        }

                        Logemailenviado_Bll.Conexao.CommitTransaction();
                    }
                    catch (Exception ex)
                    {
                        Logemailenviado_Bll.Conexao.RollbackTransaction();
                        throw ex;
                    }
                }
            }

            // Reached only when every step succeeded; callers get null, not a status object.
            return null;
        }

        /// <summary>
        /// pDocumento must be the type matching pEnumTipoDocumento (Conhecimento or
        /// NotaFiscalSaida), as GerarAnexo passes it, or the cast throws. Returns the first file of
        /// a successful print request, or null if the service reports success with no files. It
        /// throws with the form name and the service's message on failure.
        /// </summary>
        public Util.Structs.WebRPT.RetImpList GerarDACTeDANFe(Types.Enums.TipoDocumento pEnumTipoDocumento, Object pDocumento)
        {
            List<Util.Structs.WebRPT.Param> aParamLst = new List<Util.Structs.WebRPT.Param>();

            String chaveAcesso = "";
            Int32 numeroDocto = 0;

            // The unit's parameters are looked up by the document's Grupo, Empresa, Filial,
            // Unidade and type number. They supply NomeFormularioDocumentoEletronico, the report
            // form read below.
            BLL.Unidade_Parametro unidadeParametro_Bll = new BLL.Unidade_Parametro();
            Types.Unidade_Parametro unidadeParametro_Type = new Types.Unidade_Parametro();

            switch (pEnumTipoDocumento)
            {
                case Types.Enums.TipoDocumento.Conhecimento:
                    DrateVio.Virtual.Types.Conhecimento conhecimento_Type = (DrateVio.Virtual.Types.Conhecimento)pDocumento;
                    unidadeParametro_Type = unidadeParametro_Bll.Select(conhecimento_Type.Grupo, conhecimento_Type.Empresa, conhecimento_Type.Filial, conhecimento_Type.Unidade, (int)pEnumTipoDocumento);
                    chaveAcesso = conhecimento_Type.ChaveAcessoCTe;
                    numeroDocto = conhecimento_Type.Numero;
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Grupo", Value = Convert.ToString(conhecimento_Type.Grupo) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Empresa", Value = Convert.ToString(conhecimento_Type.Empresa) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Filial", Value = Convert.ToString(conhecimento_Type.Filial) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Unidade", Value = Convert.ToString(conhecimento_Type.Unidade) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Diferenciador", Value = Convert.ToString(conhecimento_Type.DiferenciadorNumero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Serie", Value = Convert.ToString(conhecimento_Type.Serie) });
                    // NumeroInicial and NumeroFinal both take the document's own number, so the
                    // range covers this one document.
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "NumeroInicial", Value = Convert.ToString(conhecimento_Type.Numero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "NumeroFinal", Value = Convert.ToString(conhecimento_Type.Numero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Usuario", Value = Convert.ToString(conhecimento_Type.CodigoUsuario) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "DacteImpressa", Value = "Todos" });
                    break;
                case Types.Enums.TipoDocumento.NotaFiscal:
                    DrateVio.Virtual.Types.NotaFiscalSaida notaFiscalSaida_Type = (DrateVio.Virtual.Types.NotaFiscalSaida)pDocumento;
                    unidadeParametro_Type = unidadeParametro_Bll.Select(notaFiscalSaida_Type.Grupo, notaFiscalSaida_Type.Empresa, notaFiscalSaida_Type.Filial, notaFiscalSaida_Type.Unidade, (int)pEnumTipoDocumento);
                    chaveAcesso = notaFiscalSaida_Type.ChaveAcessoNFe;
                    numeroDocto = notaFiscalSaida_Type.Numero;
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Grupo", Value = Convert.ToString(notaFiscalSaida_Type.Grupo) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Empresa", Value = Convert.ToString(notaFiscalSaida_Type.Empresa) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Filial", Value = Convert.ToString(notaFiscalSaida_Type.Filial) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Unidade", Value = Convert.ToString(notaFiscalSaida_Type.Unidade) });
                    // The invoice branch names some parameters differently (Diferenciadornumero,
                    // Codigousuario) and adds Cnpjcpfcodigoemissor.
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Diferenciadornumero", Value = Convert.ToString(notaFiscalSaida_Type.DiferenciadorNumero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Serie", Value = Convert.ToString(notaFiscalSaida_Type.Serie) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "NumeroInicial", Value = Convert.ToString(notaFiscalSaida_Type.Numero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "NumeroFinal", Value = Convert.ToString(notaFiscalSaida_Type.Numero) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Codigousuario", Value = Convert.ToString(notaFiscalSaida_Type.CodigoUsuario) });
                    aParamLst.Add(new Util.Structs.WebRPT.Param { Nome = "Cnpjcpfcodigoemissor", Value = Convert.ToString(notaFiscalSaida_Type.CnpjCpfCodigoEmissor) });
                    break;
            }
            unidadeParametro_Bll.Dispose();

            List<Util.Structs.WebRPT.ImpItem> aImpItem = new List<Util.Structs.WebRPT.ImpItem>();
            // For example, freight bill number 123 gives "CT-e_123-" followed by its access key
            // and ".pdf"; an invoice gets the "NF-e" prefix instead.
            String arquivoPDF = String.Format("{0}_{1}-{2}.pdf", pEnumTipoDocumento == Types.Enums.TipoDocumento.NotaFiscal ? "NF-e" : "CT-e", numeroDocto, chaveAcesso);
            aImpItem.Add(new Util.Structs.WebRPT.ImpItem { NomePDF = arquivoPDF, ParamList = aParamLst });

            Util.Structs.WebRPT.ConexaoBD conexaoBd_Struct = new Util.Structs.WebRPT.ConexaoBD();
            // The current connection string is split into server, port, database, user and
            // password, which travel in the request's ConexaoBD.
            hConnectionString connString = new hConnectionString(this.Conexao.ProviderName, this.Conexao.ConnectionString);

            conexaoBd_Struct.Servidor = connString.Servidor;
            conexaoBd_Struct.Porta = Convert.ToString(connString.Porta);
            conexaoBd_Struct.Banco = connString.NomeBanco;
            conexaoBd_Struct.Usuario = connString.Usuario;
            conexaoBd_Struct.Senha = connString.Senha;

            List<Util.Structs.WebRPT.Rpt> aRptList = new List<Util.Structs.WebRPT.Rpt>();

            // The form path is relative to the DrateVio.CaminhoSistema app setting. The file is
            // read here and its bytes go with the request.
            Byte[] RPTArq = System.IO.File.ReadAllBytes(System.IO.Path.Combine(ConfigurationManager.AppSettings["DrateVio.CaminhoSistema"], unidadeParametro_Type.NomeFormularioDocumentoEletronico));
            String RptNome = System.IO.Path.GetFileName(unidadeParametro_Type.NomeFormularioDocumentoEletronico);
            // caminhoRPT carries the full path that was read, besides the bytes in arquivoRPT,
            // while Nome is the bare file name.
            aRptList.Add(new Util.Structs.WebRPT.Rpt { Nome = RptNome, arquivoRPT = RPTArq, caminhoRPT = System.IO.Path.Combine(ConfigurationManager.AppSettings["DrateVio.CaminhoSistema"], unidadeParametro_Type.NomeFormularioDocumentoEletronico), conexaoBD = conexaoBd_Struct, ImpList = aImpItem });

            Util.Structs.WebRPT.SolicImp solicImp = new Util.Structs.WebRPT.SolicImp();
            // The request holds one report with one print item, at version "1.00".
            solicImp.Versao = "1.00";
            solicImp.RptList = aRptList;

            DrateVio.Virtual.Services.WebRPT.ImpRPT objImpRPT = new DrateVio.Virtual.Services.WebRPT.ImpRPT();
            Util.Structs.WebRPT.RetSolicImp RetSolicImp = new Util.Structs.WebRPT.RetSolicImp();

            RetSolicImp = objImpRPT.SolicitarRPT(solicImp);

            // Only the first entry of retimplist is returned, since the loop exits on its first
            // pass. An empty list falls through to the null return at the end.
            if (RetSolicImp.SituacaoProcessamento == Util.Structs.WebRPT.Situacaoprocessamento.Sucesso)
            {
                foreach (Util.Structs.WebRPT.RetImpList impList in RetSolicImp.retimplist)
                {
                    return impList;
                }
            }
            else
            {
                // The message combines the form's file name with the service's MensagemResposta.
                StringBuilder erro = new StringBuilder();
                erro.Append(String.Format("erro ao gerar PDF a partir do RPT: {0}, ", RptNome));
                erro.Append(String.Format("{0}", RetSolicImp.MensagemResposta));
                throw new Exception(erro.ToString());
            }

            return null;
        }
    }
}
