/*
 * Carries every request between freight-payment (PEF) records and the GPS Pamcary administrator.
 * Each public method asks a GPS builder for a request, sends it through a Pamcard session disposed
 * at the end of its using block, saves the sent and received XML, and then writes the reply into
 * the database and into a result object. Most contract, trip and installment operations send once
 * with the builder's last flag true. If the reply reports a missing trip (and, for queries and
 * installment calls, a missing installment), they rebuild with the flag false and send one more
 * time. Alteration and closing calls end with a Sincronizar method, which queries the
 * administrator again and writes the status back to the PEF record. Exceptions raised inside each
 * method's try come back as a failure result.
 */
using System;
using System.Linq;
using System.Xml.Serialization;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.BLL.PEF.GPSPamcary;
using DrateVio.Virtual.Services.Shared;
using DrateVio.Virtual.Types;
using DrateVio.Virtual.Types.PEF;
using DrateVio.Virtual.Types.PEF.GPSPamcary;
using DrateVio.Virtual.Types.PEF.GPSPamcary.Enums;
using DrateVio.Virtual.Types.PEF.Enums;
using PEFBLL = DrateVio.Virtual.BLL.PEF;
using GPS = DrateVio.Virtual.BLL.PEF.GPSPamcary;
using DRATEVIOTypes = DrateVio.Virtual.Types;
using DRATEVIOPEFTypes = DrateVio.Virtual.Types.PEF;
using DrateVio.Virtual.Types.PEF.Exceptions;

namespace DrateVio.Virtual.Services.PEF.Administradoras
{
    /// <summary>
    /// An instance is bound to one connection, group and company, set in the constructor, and holds
    /// nothing else between calls. Methods can therefore be called in any order, though several
    /// call each other: alterations and closing call the Sincronizar methods, PagarParcela calls
    /// the installment status methods, and the insertions fall back to a sync.
    /// </summary>
    public class GPSPamcary : BaseObject
    {
        /// <summary>
        /// Connection passed to every builder, Pamcard session, lookup and update in the class;
        /// only the constructor sets it.
        /// </summary>
        AvaConnection avaConnection;
        /// <summary>
        /// Group fixed at construction. Many methods open their Pamcard session, and some fill
        /// result keys or processing containers, with this value instead of the pGrupo argument, so
        /// a different pGrupo reaches only the builders and some of the calls.
        /// </summary>
        int grupo;
        /// <summary>
        /// Company fixed at construction, used in the same places and the same way as grupo.
        /// </summary>
        int empresa;

        /// <summary>
        /// Sends a freight-contract alteration and, once it is processed, returns what
        /// SincronizarContratoFrete returns instead of its own result. The result built here keeps
        /// the instance group and company and reaches the caller only when an exception is caught.
        /// </summary>
        public RetornoWSDrateVio AlterarContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = grupo, EmpresaPEF = empresa, SequenciaPEF = pSequenciaPEF };
            try 
            {
                // First attempt passes true as the last builder argument; the retry below rebuilds
                // the same alteration with false.
                var contrato = contratoFrete.GerarAlteracao(pGrupo, pEmpresa, pSequenciaPEF, true);

                // The session is disposed when the block ends, also when an exception jumps to the
                // catch below.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateFreightContract, true);

                    // The retry runs only when the full message contains the trip-not-found text
                    // followed by a CR LF. There is exactly one retry, and the second reply is
                    // kept whatever it says.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n"))
                    {
                        contrato = contratoFrete.GerarAlteracao(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateFreightContract, true);
                    }

                    // The exchange is saved, named with the PEF sequence, before processing, so
                    // the XML files already exist if processing throws.
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateFreightContract, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // Records the reply against the PEF as an alteration, using the caller's group
                    // and company in the container.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(pGrupo, pEmpresa, pSequenciaPEF), TipoProcessamento.Alteracao, retornogpspamary, true);

                    // Replaces the whole result. Messages from the alteration reply are not
                    // carried over, and the returned statuses come from a fresh query.
                    retorno = SincronizarContratoFrete(pGrupo, pEmpresa, pSequenciaPEF);
                }
            }
            catch (Exception ex)
            {
                // Reached when building, sending or processing throws; the message of the
                // exception becomes the result text.
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;

                retorno.MensagemCompleta = ex.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Trip version of AlterarContratoFrete. It builds the change with GPS.Viagem, sends it in
        /// the UpdateTrip context and resyncs through SincronizarViagem, which does not write the
        /// CIOT number.
        /// </summary>
        public RetornoWSDrateVio AlterarViagem(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.Viagem(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = grupo, EmpresaPEF = empresa, SequenciaPEF = pSequenciaPEF };
            try
            {
                var contrato = contratoFrete.GerarAlteracaoViagem(pGrupo, pEmpresa, pSequenciaPEF, true);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateTrip, true);

                    // Same single-retry rule as the contract alteration: only the trip-not-found
                    // text with its CR LF triggers it.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n"))
                    {
                        contrato = contratoFrete.GerarAlteracaoViagem(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateTrip, true);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateTrip, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // Processing still goes through the contract BLL, as an alteration, even
                    // though this is a trip change.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(pGrupo, pEmpresa, pSequenciaPEF), TipoProcessamento.Alteracao, retornogpspamary, true);

                    // As in the contract alteration, the sync result replaces the one built here.
                    retorno = SincronizarViagem(pGrupo, pEmpresa, pSequenciaPEF);
                }
            }
            catch (Exception ex)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;

                retorno.MensagemCompleta = ex.Message;

                return retorno;
            }

            return retorno;
        }


        /// <summary>
        /// Same flow as AlterarContratoFrete, but it builds a values-only change and sends it in
        /// the UpdateValuesFreightContract context. Processing is still recorded as an alteration,
        /// and the contract is resynced afterwards.
        /// </summary>
        public RetornoWSDrateVio AlterarValoresContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = grupo, EmpresaPEF = empresa, SequenciaPEF = pSequenciaPEF };
            try
            {
                var contrato = contratoFrete.GerarAlteracaoValores(pGrupo, pEmpresa, pSequenciaPEF, true);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateValuesFreightContract, true);

                    // One retry with the builder flag false, triggered only by the trip-not-found
                    // text with CR LF.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n"))
                    {
                        contrato = contratoFrete.GerarAlteracaoValores(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateValuesFreightContract, true);
                    }


                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateValuesFreightContract, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(pGrupo, pEmpresa, pSequenciaPEF), TipoProcessamento.Alteracao, retornogpspamary, true);

                    // The returned statuses, CIOT and trip id come from the resync, not from the
                    // values reply.
                    retorno = SincronizarContratoFrete(pGrupo, pEmpresa, pSequenciaPEF);
                }
            }
            catch (Exception ex)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;

                retorno.MensagemCompleta = ex.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Cancels the contract with the given reason. Unlike the alteration methods it does not
        /// resync; once processing returns it reports a fixed internal code and success.
        /// </summary>
        public RetornoWSDrateVio CancelarContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF, String pMotivoCancelamento)
        {
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            // Result keys come from the arguments. The Pamcard session and the processing
            // container below use the instance group and company.
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = pGrupo, EmpresaPEF = pEmpresa, SequenciaPEF = pSequenciaPEF };
            try
            {
                // The reason goes to both the first build and the retry build.
                var contrato = contratoFrete.GerarCancelamento(pGrupo, pEmpresa, pSequenciaPEF, pMotivoCancelamento, true);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CancelTrip, true);

                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n"))
                    {
                        contrato = contratoFrete.GerarCancelamento(pGrupo, pEmpresa, pSequenciaPEF, pMotivoCancelamento, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CancelTrip, true);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CancelTrip, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // The cancellation reason reaches processing through the container, alongside
                    // the instance group and company.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(grupo, empresa, pSequenciaPEF, pMotivoCancelamento), TipoProcessamento.Cancelamento, retornogpspamary, true);

                    // Each message description is appended directly to the result text with no
                    // separator, after any text the result already holds; for example,
                    // descriptions "A" and "B" add "AB".
                    retornogpspamary.Mensagens.ForEach(x => { 
                        retorno.MensagemCompleta +=  x.Descricao;
                    });

                    // Fixed internal code 4, set without asking the administrator for the new
                    // status.
                    retorno.CodigoSituacaoDrateVio = 4;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;
                return retorno;

            }

            return retorno;
        }

        /// <summary>
        /// Queries the contract at the administrator and processes the reply as a query. It fills
        /// the result with the mapped internal status, the raw administrator status, the CIOT
        /// number and the administrator trip id, which are the fields SincronizarContratoFrete
        /// reads.
        /// </summary>
        public RetornoWSDrateVio ConsultarContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = pGrupo, EmpresaPEF = pEmpresa, SequenciaPEF = pSequenciaPEF };
            try
            {
                var contrato = contratoFrete.GerarConsulta(pGrupo, pEmpresa, pSequenciaPEF, true);
                // As in Cancelar, the session uses the instance group and company while the result
                // keys use the arguments.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindFreightContract, true);

                    // Retries on the trip-not-found text with CR LF or on the
                    // installment-not-found text, which matches with or without its trailing line
                    // break.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada\r\n"))
                    {
                        LogProvider.LogAtual?.AddMensagem("Viagem Não encontrada, retransmitindo sem as tags da filial", TipoMensagemLog.Informacao);
                        contrato = contratoFrete.GerarConsulta(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindFreightContract, true);
                        // Logs the second reply only; the first reply is kept only in the saved
                        // XML of the retry's predecessor if the session saved it, so only this one
                        // is logged.
                        LogProvider.LogAtual?.AddMensagem(String.Format("Retorno Administradora {0}", retornogpspamary.MensagemCompleta.ToString()), TipoMensagemLog.Informacao);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindFreightContract, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);
                    LogProvider.LogAtual?.AddMensagem("Salvando XML na pasta !", TipoMensagemLog.Informacao);

                    // Processing uses the instance group and company, and runs as a query.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(grupo, empresa, pSequenciaPEF), TipoProcessamento.Consulta, retornogpspamary, true);

                    retornogpspamary.Mensagens.ForEach(x => { 
                        retorno.MensagemCompleta +=  x.Descricao; 

                    });
                    // Maps the administrator's trip status to the internal code through a lookup
                    // keyed by the status text, this administrator and the version in the
                    // session's configuration.
                    retorno.CodigoSituacaoDrateVio = PEFBLL.ContratoFrete.ObterSituacaoInterna(avaConnection, retornogpspamary.StatusViagemConsultada.ToString(), Types.PEF.Enums.Adiministradora.GPSPamcary, pamcard.Configuracao.Versao);
                    // The raw administrator status is kept next to the mapped code, so both can be
                    // written back by the sync.
                    retorno.CodigoSituacaoAdministradora = retornogpspamary.StatusViagemConsultada;
                    retorno.NumeroCIOT = retornogpspamary.NumeroCIOT;
                    retorno.IdViagemAdministradora = retornogpspamary.IdViagemAdministradora;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso; 
                }

            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;
                return retorno;

            }

            // Logged only on the success path, because the catch returns before this point.
            LogProvider.LogAtual?.AddMensagem(String.Format("Retorno consulta contrato frete CodigoSituacaoDrateVio: {0} CodigoSituacaoAdministradora: {1} NumeroCIOT: {2} IdViagemAdministradora: {3} SituacaoEnvio: {4}",
                   retorno.CodigoSituacaoDrateVio, 
                   retorno.CodigoSituacaoAdministradora,
                   retorno.NumeroCIOT,
                   retorno.IdViagemAdministradora,
                   retorno.SituacaoEnvio), TipoMensagemLog.Informacao);

            return retorno;
        }

        /// <summary>
        /// Trip version of ConsultarContratoFrete, using GPS.Viagem and the FindTrip context. It
        /// fills the same result fields, and SincronizarViagem reads them.
        /// </summary>
        public RetornoWSDrateVio ConsultarViagem(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.Viagem(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = pGrupo, EmpresaPEF = pEmpresa, SequenciaPEF = pSequenciaPEF };
            try
            {
                var contrato = contratoFrete.GerarConsultaViagem(pGrupo, pEmpresa, pSequenciaPEF, true);
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindTrip, true);

                    // Same retry rule as the contract query: trip-not-found with CR LF, or
                    // installment-not-found in either form.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada\r\n"))
                    {
                        LogProvider.LogAtual?.AddMensagem("Viagem Não encontrada, retransmitindo sem as tags da filial", TipoMensagemLog.Informacao);
                        contrato = contratoFrete.GerarConsultaViagem(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindTrip, true);
                        LogProvider.LogAtual?.AddMensagem(String.Format("Retorno Administradora {0}", retornogpspamary.MensagemCompleta.ToString()), TipoMensagemLog.Informacao);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindTrip, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);
                    LogProvider.LogAtual?.AddMensagem("Salvando XML na pasta !", TipoMensagemLog.Informacao);

                    // The reply is processed through the contract BLL as a query, with the
                    // instance group and company.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(grupo, empresa, pSequenciaPEF), TipoProcessamento.Consulta, retornogpspamary, true);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;

                    });
                    // Uses the same contract-status lookup as the contract query, keyed by this
                    // administrator and the session's configured version.
                    retorno.CodigoSituacaoDrateVio = PEFBLL.ContratoFrete.ObterSituacaoInterna(avaConnection, retornogpspamary.StatusViagemConsultada.ToString(), Types.PEF.Enums.Adiministradora.GPSPamcary, pamcard.Configuracao.Versao);
                    retorno.CodigoSituacaoAdministradora = retornogpspamary.StatusViagemConsultada;
                    retorno.NumeroCIOT = retornogpspamary.NumeroCIOT;
                    retorno.IdViagemAdministradora = retornogpspamary.IdViagemAdministradora;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }

            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;
                return retorno;

            }

            // The log text says contract query, but this line reports the trip query result; like
            // the contract query, it is reached only on success.
            LogProvider.LogAtual?.AddMensagem(String.Format("Retorno consulta contrato frete CodigoSituacaoDrateVio: {0} CodigoSituacaoAdministradora: {1} NumeroCIOT: {2} IdViagemAdministradora: {3} SituacaoEnvio: {4}",
                   retorno.CodigoSituacaoDrateVio,
                   retorno.CodigoSituacaoAdministradora,
                   retorno.NumeroCIOT,
                   retorno.IdViagemAdministradora,
                   retorno.SituacaoEnvio), TipoMensagemLog.Informacao);

            return retorno;
        }

        /// <summary>
        /// Closes the freight contract and then re-syncs it, with the same retry-without-branch-tags
        /// rule as the update methods.
        /// </summary>
        public RetornoWSDrateVio EncerrarContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            var parametros = new ArgumentContainter(pGrupo, pEmpresa, pSequenciaPEF);
            // The same container is passed to processing below, so processing gets the caller's
            // group and company.
            var retorno = new RetornoWSDrateVio(parametros);

            try
            {
                // First attempt passes true; the retry below rebuilds the closing with false.
                var contrato = contratoFrete.GerarEncerramento(pGrupo, pEmpresa, pSequenciaPEF, true);
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CloseFreightContract, true);

                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n"))
                    {
                        contrato = contratoFrete.GerarEncerramento(pGrupo, pEmpresa, pSequenciaPEF, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CloseFreightContract, true);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.CloseFreightContract, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // Processed as a closing before the resync below, so the stored reply is
                    // recorded before the new query runs.
                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, parametros, TipoProcessamento.Encerramento, retornogpspamary, true);

                    // The sync result replaces the one built from the container, as in the
                    // alteration methods.
                    retorno = SincronizarContratoFrete(pGrupo, pEmpresa, pSequenciaPEF);
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;

                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Queries the contract and copies the administrator status, internal status, CIOT number
        /// and administrator trip id into the PEF record. The query's result is returned, so
        /// success or failure is whatever the query reported, unless the update throws.
        /// </summary>
        public RetornoWSDrateVio SincronizarContratoFrete(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            RetornoWSDrateVio retorno = new RetornoWSDrateVio(true);

            try
            {
                //Consultar contrato e atualizar banco.
                retorno = ConsultarContratoFrete(pGrupo, pEmpresa, pSequenciaPEF);
                // Only the key and the queried fields are filled. Every other property keeps its
                // default in the object handed to both updates.
                var pagamento_eletronico = new DRATEVIOTypes.PagamentoEletronicoFrete();
                pagamento_eletronico.Grupo = pGrupo;
                pagamento_eletronico.Empresa = pEmpresa;
                pagamento_eletronico.Sequencia = pSequenciaPEF;
                pagamento_eletronico.SituacaoAdministradora = retorno.CodigoSituacaoAdministradora;
                pagamento_eletronico.SituacaoInterno = retorno.CodigoSituacaoDrateVio;
                pagamento_eletronico.NumeroCIOT = retorno.NumeroCIOT;
                pagamento_eletronico.IDViagemAdministradora = retorno.IdViagemAdministradora;

                // When the internal code is 3, the change date and the closing date both get the
                // same server time, read through the connection rather than from the local clock.
                if (retorno.CodigoSituacaoDrateVio == 3)
                {
                    var dtAlt = BLL.Generico.DataHoraServidor(avaConnection);
                    pagamento_eletronico.DtAlt = dtAlt;
                    pagamento_eletronico.DtEncerramento = dtAlt;
                }

                // Both Updates run only when the query succeeded.
                if (retorno.SituacaoEnvio == SituacaoEnvio.Sucesso)
                new BLL.PagamentoEletronicoFrete(avaConnection).Update(pagamento_eletronico);

                // The same object is written a second time through the static Update; setting
                // success again leaves the value as it was.
                if (retorno.SituacaoEnvio == SituacaoEnvio.Sucesso)
                {
                    BLL.PagamentoEletronicoFrete.Update(avaConnection, pagamento_eletronico);
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                // The query result may already be in retorno at this point, so the keys are set
                // again and the failure always names this PEF.
                retorno.GrupoPEF = pGrupo;
                retorno.EmpresaPEF = pEmpresa;
                retorno.SequenciaPEF = pSequenciaPEF;
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Trip version of SincronizarContratoFrete. It queries with ConsultarViagem and writes the
        /// statuses and the administrator trip id, but sets no CIOT number on the object it
        /// updates.
        /// </summary>
        public RetornoWSDrateVio SincronizarViagem(int pGrupo, int pEmpresa, long pSequenciaPEF)
        {
            RetornoWSDrateVio retorno = new RetornoWSDrateVio(true);

            try
            {
                //Consultar viagem e atualizar banco.
                retorno = ConsultarViagem(pGrupo, pEmpresa, pSequenciaPEF);
                var pagamento_eletronico = new DRATEVIOTypes.PagamentoEletronicoFrete();
                pagamento_eletronico.Grupo = pGrupo;
                pagamento_eletronico.Empresa = pEmpresa;
                pagamento_eletronico.Sequencia = pSequenciaPEF;
                pagamento_eletronico.SituacaoAdministradora = retorno.CodigoSituacaoAdministradora;
                pagamento_eletronico.SituacaoInterno = retorno.CodigoSituacaoDrateVio;
                pagamento_eletronico.IDViagemAdministradora = retorno.IdViagemAdministradora;

                // Same date rule as the contract sync: code 3 stamps the change and closing dates
                // with one server time.
                if (retorno.CodigoSituacaoDrateVio == 3)
                {
                    var dtAlt = BLL.Generico.DataHoraServidor(avaConnection);
                    pagamento_eletronico.DtAlt = dtAlt;
                    pagamento_eletronico.DtEncerramento = dtAlt;
                }

                // Both writes below run only when the trip query succeeded.
                if (retorno.SituacaoEnvio == SituacaoEnvio.Sucesso)
                new BLL.PagamentoEletronicoFrete(avaConnection).Update(pagamento_eletronico);

                if (retorno.SituacaoEnvio == SituacaoEnvio.Sucesso)
                {
                    BLL.PagamentoEletronicoFrete.Update(avaConnection, pagamento_eletronico);
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                // Keys are set again because retorno may hold the query result when the update
                // throws.
                retorno.GrupoPEF = pGrupo;
                retorno.EmpresaPEF = pEmpresa;
                retorno.SequenciaPEF = pSequenciaPEF;
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Sets an installment's status at the administrator. The installment is named by group,
        /// company, branch, unit and sequence. Its PEF sequence is looked up from the
        /// accounts-payable record before anything is built, and once the reply passes validation
        /// the requested status is reported as the internal code.
        /// </summary>
        public RetornoWSDrateVio AlterarSituacaoParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia, int pSituacaoParcela)
        {
            var parcela = new GPS.Parcela(avaConnection);
            var retorno = new RetornoWSDrateVio(true)
            {
                GrupoPEF = pGrupo,
                EmpresaPEF = pEmpresa,
                GrupoParcela = pGrupo,
                EmpresaParcela = pEmpresa,
                FilialParcela = pFilial,
                UnidadeParcela = pUnidade,
                SequenciaParcela = pSequencia
            };
            try
            {
                // Resolved first so that the result, the Pamcard session and the recorded files
                // refer to the contract the installment belongs to.
                var sequenciaPEF = BLL.ContaAPagar.ObterSequenciaPEF(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
                retorno.SequenciaPEF = sequenciaPEF;

                var contrato = parcela.GerarAlteracaoDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pSituacaoParcela, true);
                
                // This session uses the caller's group and company, unlike the contract methods,
                // which use the instance fields.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, sequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateParcelStatus, true);

                    // Retries once with the flag false on either the trip-not-found or the
                    // installment-not-found text.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n") || 
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada\r\n"))
                    {
                        contrato = parcela.GerarAlteracaoDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pSituacaoParcela, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateParcelStatus, true);
                    }

                    // XML files are named with the installment sequence, not the PEF sequence.
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateParcelStatus, pSequencia.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // Also stores the sent and received files with the PEF record, tagged as an
                    // installment alteration.
                    BLL.PagamentoEletronicoFrete_Arquivo.Gravar(avaConnection, pGrupo, pEmpresa, retorno.SequenciaPEF, DRATEVIOPEFTypes.Enums.Adiministradora.GPSPamcary, TipoProcessamento.AlteracaoParcela, retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno, true);

                    // Validation comes after saving and recording, so a rejected reply still
                    // leaves its exchange stored. An exception from validation skips the local
                    // status update and the success marks below.
                    PEFBLL.ContratoFrete.ValidarRetornoAdministradora(retornogpspamary);
                    // Records the requested status locally for this administrator, together with
                    // the installment status the reply carried.
                    PEFBLL.Parcela.AtualizaSituacao(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, Types.PEF.Enums.Adiministradora.GPSPamcary, pSituacaoParcela, retornogpspamary.StatusParcelaConsultada, null);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    // The result echoes the requested status rather than a mapped administrator
                    // status.
                    retorno.CodigoSituacaoDrateVio = pSituacaoParcela;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Refreshes an installment's local status from the administrator. It runs
        /// ConsultarStatusParcela and, when that returns a non-negative internal code, stores the
        /// code with the payment date and the administrator status.
        /// </summary>
        public RetornoWSDrateVio AtualizarSituacaoParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia)
        {
            var retorno = new RetornoWSDrateVio(true)
            {
                GrupoPEF = pGrupo,
                EmpresaPEF = pEmpresa,
                GrupoParcela = pGrupo,
                EmpresaParcela = pEmpresa,
                FilialParcela = pFilial,
                UnidadeParcela = pUnidade,
                SequenciaParcela = pSequencia
            };
            try
            {
                retorno.SequenciaPEF = BLL.ContaAPagar.ObterSequenciaPEF(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);

                // The query catches its own failures, so a failed query arrives here as a result
                // and the whole result is replaced by it.
                retorno = ConsultarStatusParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);

                // A negative code skips the update and returns the query's result as it stands,
                // including its success or failure.
                if (retorno.CodigoSituacaoDrateVio >= 0)
                {
                    PEFBLL.Parcela.AtualizaSituacao(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, DRATEVIOPEFTypes.Enums.Adiministradora.GPSPamcary, retorno.CodigoSituacaoDrateVio, retorno.DataPagamentoParcela, retorno.CodigoSituacaoAdministradora);
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Asks the administrator for an installment's status. It returns the mapped internal code,
        /// the raw administrator status, the CIOT number and the payment date. It writes the
        /// exchange files but changes no installment status itself.
        /// </summary>
        public RetornoWSDrateVio ConsultarStatusParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia)
        {
            var parcela = new GPS.Parcela(avaConnection);
            var retorno = new RetornoWSDrateVio(true)
            {
                GrupoPEF = pGrupo,
                EmpresaPEF = pEmpresa,
                GrupoParcela = pGrupo,
                EmpresaParcela = pEmpresa,
                FilialParcela = pFilial,
                UnidadeParcela = pUnidade,
                SequenciaParcela = pSequencia
            };
            try
            {
                var sequenciaPEF = BLL.ContaAPagar.ObterSequenciaPEF(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
                retorno.SequenciaPEF = sequenciaPEF;
                // The installment key is passed to the builder; the PEF sequence found above ties
                // the session to the contract.
                var contrato = parcela.GerarConsultaDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, true);
                
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, sequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindParcelStatus, true);

                    // One retry with the flag false on the trip-not-found or installment-not-found
                    // text.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n") ||
                       retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada") ||
                       retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada\r\n"))
                    {
                        contrato = parcela.GerarConsultaDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindParcelStatus, true);
                    }

                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindParcelStatus, pSequencia.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    // Recorded as a status query against the PEF before validation, so even a
                    // rejected reply is stored.
                    BLL.PagamentoEletronicoFrete_Arquivo.Gravar(avaConnection, pGrupo, pEmpresa, retorno.SequenciaPEF, DRATEVIOPEFTypes.Enums.Adiministradora.GPSPamcary, TipoProcessamento.ConsultarStatusParcela, retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno, true);
                    PEFBLL.ContratoFrete.ValidarRetornoAdministradora(retornogpspamary);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    // Mapped through the installment lookup for this administrator and the
                    // session's configuration version; the raw status is kept beside it.
                    retorno.CodigoSituacaoDrateVio = PEFBLL.Parcela.ObterSituacaoInterna(avaConnection, retornogpspamary.StatusParcelaConsultada, Types.PEF.Enums.Adiministradora.GPSPamcary, pamcard.Configuracao.Versao);
                    retorno.CodigoSituacaoAdministradora = retornogpspamary.StatusParcelaConsultada;
                    retorno.NumeroCIOT = retornogpspamary.NumeroCIOT;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                    retorno.DataPagamentoParcela = retornogpspamary.DataPagamentoParcela;
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Pays an installment at the administrator, then refreshes the installment and the
        /// contract. The result is filled with the installment key at once and with the PEF keys
        /// after the lookup, so a failed lookup returns without PEF keys set here.
        /// </summary>
        public RetornoWSDrateVio PagarParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia)
        {
            var parcela = new GPS.Parcela(avaConnection);
            var retorno = new RetornoWSDrateVio(true)
            {
                GrupoParcela = pGrupo,
                EmpresaParcela = pEmpresa,
                FilialParcela = pFilial,
                UnidadeParcela = pUnidade,
                SequenciaParcela = pSequencia
            };
            try
            {
                var sequenciaPEF = BLL.ContaAPagar.ObterSequenciaPEF(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
                retorno.GrupoPEF = pGrupo;
                retorno.EmpresaPEF = pEmpresa;
                retorno.SequenciaPEF = sequenciaPEF;

                // Runs a full status query, with its own exchange and file recording, to read the
                // code. Code 1 first moves the installment to status 2; the result of that change
                // is not checked.
                if (ConsultarStatusParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia).CodigoSituacaoDrateVio == 1)
                {
                    AlterarSituacaoParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, 2);
                }

                var contratoFrete = new BLL.PEF.ContratoFrete(avaConnection);
                // Loads the contract to learn whether it is Agregado and, if so, which parcels it
                // has.
                var pef = contratoFrete.CarregarDadosGenericos(pGrupo, pEmpresa, sequenciaPEF);

                if (pef.Agregado)
                {
                    // For Agregado contracts every later step, including the Desmarcar call in the
                    // catch, uses the lowest accounts-payable sequence among the parcels; for
                    // example, parcels 12, 10 and 11 give 10.
                    pSequencia = pef.Parcelas.OrderBy(x => x.SequenciaContaAPagar).FirstOrDefault().SequenciaContaAPagar;
                }


                var contrato = parcela.GerarPagamentoDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, true);

                // Session opened with the instance group and company and the PEF sequence found
                // above.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, sequenciaPEF))
                {

                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.PayParcel, true);

                    // Here the trip-not-found text matches even without the trailing line break,
                    // which the other methods require.
                    if (retornogpspamary.MensagemCompleta.Contains("Viagem não existe\r\n") || retornogpspamary.MensagemCompleta.Contains("Viagem não existe") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada") ||
                        retornogpspamary.MensagemCompleta.Contains("Parcela não encontrada\r\n"))
                    {
                        contrato = parcela.GerarPagamentoDeParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, false);
                        retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.PayParcel, true);
                    }

                    // Files are named with the installment sequence, which for Agregado contracts
                    // is the replaced one.
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.PayParcel, pSequencia.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    BLL.PagamentoEletronicoFrete_Arquivo.Gravar(avaConnection, pGrupo, pEmpresa, retorno.SequenciaPEF, DRATEVIOPEFTypes.Enums.Adiministradora.GPSPamcary, TipoProcessamento.PagamentoParcela, retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno, true);

                    // The status refresh and the contract resync run before validation, so they
                    // happen even when the reply is rejected afterwards. Their results are not
                    // checked.
                    AtualizarSituacaoParcela(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);
                    SincronizarContratoFrete(pGrupo, pEmpresa, sequenciaPEF);
                    PEFBLL.ContratoFrete.ValidarRetornoAdministradora(retornogpspamary);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    // Fixed internal code 5 on success. The refreshed statuses are not copied into
                    // this result.
                    retorno.CodigoSituacaoDrateVio = 5;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                // Clears the installment's mark on any failure. If this call throws, the exception
                // leaves the method and no failure result is returned.
                PEFBLL.Parcela.Desmarcar(avaConnection, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia);

                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Sends a toll status change for the contract in a single attempt. There is no retry and
        /// no processing or file recording beyond SaveXmlPEF. The requested status becomes the
        /// result code once the reply passes validation.
        /// </summary>
        public RetornoWSDrateVio AlterarSituacaoPegadio(int pGrupo, int pEmpresa, long pSequenciaPEF, int pSituacaoPedagio)
        {
            var pedagio = new GPS.Pedagio(avaConnection);
            var retorno = new RetornoWSDrateVio(true)
            {
                GrupoPEF = pGrupo,
                EmpresaPEF = pEmpresa,
                SequenciaPEF = pSequenciaPEF
            };
            try
            {
                // Unlike the other builders, this one takes no flag, so there is no flagged retry.
                var contrato = pedagio.GerarAlteracaoDePedagio(pGrupo, pEmpresa, pSequenciaPEF, pSituacaoPedagio);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateTollStatus, true);
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.UpdateTollStatus, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);
                    // Exchange files are saved before validation, so a rejected change is still on
                    // disk.
                    PEFBLL.ContratoFrete.ValidarRetornoAdministradora(retornogpspamary);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    retorno.CodigoSituacaoDrateVio = pSituacaoPedagio;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (Exception e)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }
 
        /// <summary>
        /// Only stores its arguments; no connection is opened or checked here.
        /// </summary>
        public GPSPamcary(AvaConnection pConexao, int pGrupo, int pEmpresa)
        {
            grupo = pGrupo;
            empresa = pEmpresa;
            avaConnection = pConexao;
        }


        /// <summary>
        /// Registers a new freight contract at the administrator from the PEF data loaded for the
        /// instance group and company. It sends once, with no retry, and processes the reply as an
        /// inclusion. On success it reports internal code 2, the CIOT and the toll value. An
        /// administrator rejection carrying error code 5 turns into a contract sync, and into
        /// success if that sync succeeds.
        /// </summary>
        public RetornoWSDrateVio InserirContratoFrete(long pSequenciaPEF)
        {
            // Loaded before the try, so an exception here reaches the caller instead of becoming a
            // failed result.
            DRATEVIOPEFTypes.PEF pef = PEFBLL.ContratoFrete.CarregarDadosGenericos(avaConnection, grupo, empresa, pSequenciaPEF);
            var contratoFrete = new GPS.ContratoFrete(avaConnection);
            // Keys come from the loaded PEF rather than from the arguments.
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = pef.Grupo, EmpresaPEF = pef.Empresa, SequenciaPEF = pef.SequenciaPEF };
            try
            {
                // The builder takes the loaded PEF directly, so there is no flagged second version
                // to retry with.
                var contrato = contratoFrete.GerarInclusao(pef);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pef.Grupo, pef.Empresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertFreightContract, true);
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertFreightContract, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(grupo, empresa, pSequenciaPEF), TipoProcessamento.Inclusao, retornogpspamary, true);

                    // With toll voucher payment form 2, the toll value returned by the
                    // administrator is parsed with a dot as the decimal separator, e.g. "123.45".
                    if (pef.formapagamentovalepedagio == 2)
                    {
                        // A value that cannot be parsed throws into the generic catch. That catch
                        // marks the insertion as failed with code 1 even though the contract was
                        // already sent and processed.
                        PEFBLL.ContratoFrete.AtualizarValorPedagio(avaConnection, pef.Grupo, pef.Empresa, pef.SequenciaPEF, Convert.ToDecimal(retornogpspamary.PedagioValor, System.Globalization.CultureInfo.InvariantCulture));
                    }

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    // Fixed internal code 2, set without a follow-up query.
                    retorno.CodigoSituacaoDrateVio = 2;
                    retorno.NumeroCIOT = retornogpspamary.NumeroCIOT;
                    // Raw text from the administrator, passed on unparsed, while the stored value
                    // above is the parsed decimal.
                    retorno.ValorPedagio = retornogpspamary.PedagioValor;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (RetornoAdmistradoraException e)
            {
                // Converts each returned message's administrator code to an integer and looks for
                // 5. Any match triggers a contract sync instead of an immediate failure.
                if (e.MensagensRetorno.Exists(x => Convert.ToInt32(x.CodigoErroAdministradora) == 5))
                {
                    DRATEVIOTypes.PEF.RetornoWSDrateVio retornoAdministradora = SincronizarContratoFrete(pef.Grupo, pef.Empresa, pef.SequenciaPEF);

                    if (retornoAdministradora.SituacaoEnvio == SituacaoEnvio.Sucesso)
                    {
                        retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                        retorno.CodigoSituacaoDrateVio = retornoAdministradora.CodigoSituacaoDrateVio;
                        retorno.MensagemCompleta = "Viagem já havia sido cadastrada. As informações do PEF foram sincronizadas.";

                        // Disposed here because this early return skips the Dispose at the end of
                        // the method.
                        contratoFrete.Dispose();
                        return retorno;
                    }
                }

                // Reached when no message has code 5 or when the sync did not succeed; code 1
                // marks the failure.
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.CodigoSituacaoDrateVio = 1;
                retorno.MensagemCompleta = e.Message;
            }
            catch (Exception ex)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.CodigoSituacaoDrateVio = 1;
                retorno.MensagemCompleta = ex.Message;
                // Generic failures also go to the console and to the connection's log, with
                // message and stack trace written separately. The rejection catch above logs
                // nothing.
                Console.WriteLine("Situacao Dratevio:");
                Console.WriteLine(retorno.MensagemCompleta);
                avaConnection.WriteLineLog(ex.Message, TipoMensagemLog.Erro);
                avaConnection.WriteLineLog(ex.StackTrace, TipoMensagemLog.Erro);
            }

            // Reached after success and after either catch when no early return was taken.
            contratoFrete.Dispose();

            return retorno;
        }

        /// <summary>
        /// Trip version of InserirContratoFrete, using GPS.Viagem and the InsertTrip context. It
        /// skips the toll value update and reports no toll value. On a rejection with code 5 it
        /// syncs through SincronizarViagem.
        /// </summary>
        public RetornoWSDrateVio InserirViagem(long pSequenciaPEF)
        {
            DRATEVIOPEFTypes.PEF pef = PEFBLL.ContratoFrete.CarregarDadosGenericos(avaConnection, grupo, empresa, pSequenciaPEF);
            var contratoFrete = new GPS.Viagem(avaConnection);
            var retorno = new RetornoWSDrateVio(true) { GrupoPEF = pef.Grupo, EmpresaPEF = pef.Empresa, SequenciaPEF = pef.SequenciaPEF };
            try
            {
                var contrato = contratoFrete.GerarInclusaoViagem(pef);

                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, grupo, empresa, pSequenciaPEF))
                {
                    var retornogpspamary = pamcard.TransmiteArquivoPEF(pef.Grupo, pef.Empresa, contrato, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertTrip, true);
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertTrip, pSequenciaPEF.ToString(), retornogpspamary.ArquivoEnvio, retornogpspamary.ArquivoRetorno);

                    PEFBLL.ContratoFrete.ProcessarRetornoAdministradora(avaConnection, new ArgumentContainter(grupo, empresa, pSequenciaPEF), TipoProcessamento.Inclusao, retornogpspamary, true);

                    retornogpspamary.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });
                    retorno.CodigoSituacaoDrateVio = 2;
                    retorno.NumeroCIOT = retornogpspamary.NumeroCIOT;
                    retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                }
            }
            catch (RetornoAdmistradoraException e)
            {
                // Same code-5 check as the contract insertion; on a match the trip is synced
                // instead of failing at once.
                if (e.MensagensRetorno.Exists(x => Convert.ToInt32(x.CodigoErroAdministradora) == 5))
                {
                    DRATEVIOTypes.PEF.RetornoWSDrateVio retornoAdministradora = SincronizarViagem(pef.Grupo, pef.Empresa, pef.SequenciaPEF);

                    if (retornoAdministradora.SituacaoEnvio == SituacaoEnvio.Sucesso)
                    {
                        retorno.SituacaoEnvio = SituacaoEnvio.Sucesso;
                        retorno.CodigoSituacaoDrateVio = retornoAdministradora.CodigoSituacaoDrateVio;
                        retorno.MensagemCompleta = "Viagem já havia sido cadastrada. As informações do PEF foram sincronizadas.";

                        // Early return past the final Dispose, so the builder is disposed here.
                        contratoFrete.Dispose();
                        return retorno;
                    }
                }

                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.CodigoSituacaoDrateVio = 1;
                retorno.MensagemCompleta = e.Message;
            }
            catch (Exception ex)
            {
                retorno.SituacaoEnvio = SituacaoEnvio.Falha;
                retorno.CodigoSituacaoDrateVio = 1;
                retorno.MensagemCompleta = ex.Message;
                Console.WriteLine("Situacao Dratevio:");
                Console.WriteLine(retorno.MensagemCompleta);
                avaConnection.WriteLineLog(ex.Message, TipoMensagemLog.Erro);
                avaConnection.WriteLineLog(ex.StackTrace, TipoMensagemLog.Erro);
            }

            contratoFrete.Dispose();

            return retorno;
        }

        /// <summary>
        /// Asks the administrator for the toll voucher value of a route (trajeto) for a vehicle
        /// category and returns the raw value as text in PedagioValor. No validation is applied, so
        /// administrator errors show only in the messages and codes, and Erro is set only when an
        /// exception is caught.
        /// </summary>
        public RetornoWSRoterizacao BuscarValorValePedagio(int pGrupo, int pEmpresa, int pFilial, int pUnidade, String pCategoriaVeiculo, Int32 pTrajeto)
        {
            var retorno = new RetornoWSRoterizacao();
            var roterizacao = new GPS.Pedagio(avaConnection);
            try
            {
                var roterizador = roterizacao.GerarBuscarValorValePedagio(pGrupo, pEmpresa, pFilial, pUnidade, pCategoriaVeiculo, pTrajeto);
                // Routing sessions are opened per branch and unit, with 1 in the last position
                // where the contract methods pass a PEF sequence.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, pFilial, pUnidade, 1))
                {
                    var retornoPamcard = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, roterizador, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.Router, true);

                    // Files are named after the route; for example, trajeto 42 gives "Router42".
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.Router, "Router" + Convert.ToString(pTrajeto), retornoPamcard.ArquivoEnvio, retornoPamcard.ArquivoRetorno);

                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });

                    // Codes are concatenated with no separator, so codes 5 and 12 give "512". A
                    // null code adds nothing, because the null-conditional yields null and
                    // appending null to a string adds no text.
                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.CodigoMensagemAdministradora += (x.CodigoErroAdministradora)?.ToString();
                    });
                    
                    retorno.PedagioValor = retornoPamcard.PedagioValor;
                }
            }
            catch (Exception e)
            {
                retorno.Erro = true;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Looks up a registration's RNTRC data at the administrator and copies the Antt name,
        /// status, validity, type and TAC-equivalence fields into the result. Messages and codes
        /// are gathered as in BuscarValorValePedagio.
        /// </summary>
        public RetornoWSRoterizacao ConsultarRNTRC(int pGrupo, int pEmpresa, int pFilial, int pUnidade, String pCodigoCadastro)
        {
            var retorno = new RetornoWSRoterizacao();
            var roterizacao = new GPS.Pedagio(avaConnection);
            try
            {
                var findRntrc = roterizacao.GerarConsultarRNTRC(pGrupo, pEmpresa, pFilial, pUnidade, pCodigoCadastro);
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, pFilial, pUnidade, 1))
                {
                    var retornoPamcard = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, findRntrc, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindRNTRC, true);

                    // Files are named "FindRNTRC" plus the registration code.
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindRNTRC, "FindRNTRC" + Convert.ToString(pCodigoCadastro), retornoPamcard.ArquivoEnvio, retornoPamcard.ArquivoRetorno);

                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });

                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.CodigoMensagemAdministradora += (x.CodigoErroAdministradora)?.ToString();
                    });
                    
                    // Copied from the reply without validation; whether the lookup succeeded must
                    // be read from the messages and codes.
                    retorno.AnttNome = retornoPamcard.AnttNome;
                    retorno.AnttRntrcSituacao = retornoPamcard.AnttRntrcSituacao;
                    retorno.AnttRntrcValidade = retornoPamcard.AnttRntrcValidade;
                    retorno.AnttRntrcTipo = retornoPamcard.AnttRntrcTipo;
                    retorno.AnttRntrcEquiparadoTac = retornoPamcard.AnttRntrcEquiparadoTac;
                }
            }
            catch (Exception e)
            {
                retorno.Erro = true;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }

        /// <summary>
        /// Looks up a toll tag by tag number, plate or registration code and returns the holder's
        /// name, the document number and the tag data.
        /// </summary>
        public RetornoWSTag ConsultarTagPedagio(int pGrupo, int pEmpresa, String pNumeroTag, String pPlaca, String pCodigoCadastro)
        {
            var retornoWS = new RetornoWSTag();
            var roterizacao = new GPS.Pedagio(avaConnection);
            try
            {
				var findTag = roterizacao.GerarConsultarTagPedagio(pGrupo, pEmpresa, pNumeroTag, pPlaca, pCodigoCadastro);
                // This lookup gets no branch or unit, so 0 is passed for both.
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, 0, 0, 1))
                {
                    // Passes false as the last argument, where every other transmission in the
                    // class passes true.
                    var retornoPamcard = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, findTag, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindTag, false);

					String sufixoArquivoXML = "";

					// The suffix follows the first non-empty key in the order tag number, plate,
					// registration code. For example, tag "77" with plate "X1" gives
					// "FindTagN_77", and with all three empty the file is named just "FindTag".
					if (!String.IsNullOrEmpty(pNumeroTag))
						sufixoArquivoXML = "N_" + pNumeroTag;
					else if (!String.IsNullOrEmpty(pPlaca))
						sufixoArquivoXML = "P_" + pPlaca;
					else if (!String.IsNullOrEmpty(pCodigoCadastro))
						sufixoArquivoXML = "C_" + pCodigoCadastro;
					
					pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.FindTag, "FindTag" + sufixoArquivoXML, retornoPamcard.ArquivoEnvio, retornoPamcard.ArquivoRetorno);

                    retornoPamcard.Mensagens.ForEach(x => {
                        retornoWS.MensagemCompleta += x.Descricao;
                    });

                    retornoPamcard.Mensagens.ForEach(x => {
                        retornoWS.CodigoMensagemAdministradora += (x.CodigoErroAdministradora)?.ToString();
                    });
                    
                    retornoWS.FavorecidoNome = retornoPamcard.FavorecidoNome;
                    retornoWS.FavorecidoDocumentoNumero = retornoPamcard.FavorecidoDocumentoNumero;
                    retornoWS.Tag = retornoPamcard.TagRetorno;
                }
            }
            catch (Exception e)
            {
                retornoWS.Erro = true;
                retornoWS.MensagemCompleta = e.Message;

                return retornoWS;
            }

            return retornoWS;
        }

        /// <summary>
        /// Enrols a tag for a vehicle and registration. Only the messages and their codes come
        /// back, so callers learn the outcome from them; Erro flags only exceptions.
        /// </summary>
        public RetornoWSTag IncluirAdesaoTagPedagio(int pGrupo, int pEmpresa, int pFilial, int pUnidade, String pCodigoCadastro, String pPlaca, String pCategoriaVeiculo, String pNumeroTAG)
        {
            var retornoWS = new RetornoWSTag();
            var roterizacao = new GPS.Pedagio(avaConnection);
            try
            {
               var insertTag = roterizacao.GerarIncluirAdesaoTagPedagio(pGrupo, pEmpresa, pFilial, pUnidade, pCodigoCadastro, pPlaca, pCategoriaVeiculo, pNumeroTAG);
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, pFilial, pUnidade, 1))
                {
                    var retornoPamcard = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, insertTag, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertTag, true);

					// For example, plate "X1" and code "9" give "InsertTagX1_9"; empty values
					// still leave the underscore.
					String sufixoArquivoXML = pPlaca + "_" + pCodigoCadastro;

					pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertTag, "InsertTag" + sufixoArquivoXML, retornoPamcard.ArquivoEnvio, retornoPamcard.ArquivoRetorno);

                    retornoPamcard.Mensagens.ForEach(x => {
                        retornoWS.MensagemCompleta += x.Descricao;
                    });

                    retornoPamcard.Mensagens.ForEach(x => {
                        retornoWS.CodigoMensagemAdministradora += (x.CodigoErroAdministradora)?.ToString();
                    });
                }
            }
            catch (Exception e)
            {
                retornoWS.Erro = true;
                retornoWS.MensagemCompleta = e.Message;

                return retornoWS;
            }

            return retornoWS;
        }

        /// <summary>
        /// Registers a route (trajeto) at the administrator and returns the route id from the
        /// reply. Messages and codes are gathered as in BuscarValorValePedagio.
        /// </summary>
        public RetornoWSRoterizacao IncluirRota(int pGrupo, int pEmpresa, int pFilial, int pUnidade, Int32 pTrajeto)
        {
            var retorno = new RetornoWSRoterizacao();
            var roterizacao = new GPS.Pedagio(avaConnection);
            try
            {
                var insertRoute = roterizacao.GerarIncluirRota(pGrupo, pEmpresa, pFilial, pUnidade, pTrajeto);
                using (var pamcard = new Pamcard(avaConnection, TipoIntegracao.PEF, pGrupo, pEmpresa, pFilial, pUnidade, 1))
                {
                    var retornoPamcard = pamcard.TransmiteArquivoPEF(pGrupo, pEmpresa, insertRoute, DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertRoute, true);

                    // Files are named "InsertRoute" plus the trajeto, for example "InsertRoute42".
                    pamcard.SaveXmlPEF(DRATEVIOPEFTypes.GPSPamcary.Enums.Context.InsertRoute, "InsertRoute" + Convert.ToString(pTrajeto), retornoPamcard.ArquivoEnvio, retornoPamcard.ArquivoRetorno);

                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.MensagemCompleta += x.Descricao;
                    });

                    retornoPamcard.Mensagens.ForEach(x => {
                        retorno.CodigoMensagemAdministradora += (x.CodigoErroAdministradora)?.ToString();
                    });

                    // Taken from the reply as it stands, with no validation step before it.
                    retorno.RotaID = retornoPamcard.RotaID;
                }
            }
            catch (Exception e)
            {
                retorno.Erro = true;
                retorno.MensagemCompleta = e.Message;

                return retorno;
            }

            return retorno;
        }
    }
}
