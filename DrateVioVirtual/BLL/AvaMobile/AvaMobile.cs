/*
 * Provides general app services through the inherited Sql helper: suggesting the vehicle a driver
 * used last, storing files sent in Base64, registering devices and sending notifications. The
 * notification methods read the registration ids that informacaoDispositivo stores. Each one is
 * posted through EnviarAoServico, which calls the HTTP endpoint configured as urlNotificacao and
 * reads the success count from its JSON reply.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaChat;
using DrateVio.Virtual.Types.AvaMobile;
using DrateVio.Virtual.Types.AvaMobile.AvaMobile;

namespace DrateVio.Virtual.BLL.AvaMobile
{
    /// <summary>
    /// Serviços gerais do aplicativo: sugestão de veículo, arquivos enviados, dispositivos e notificações
    /// </summary>
    public class AvaMobile : BaseBLL
    {
        public AvaMobile(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Veículo ativo que o motorista usou por último (saídas/chegadas e jornadas)
        /// </summary>
        public retornoSugerirVeiculo sugerirVeiculo(int pGrupo, int pEmpresa, string pMotorista)
        {
            // Merges the driver's departures/arrivals, filtered by group and company, with
            // journeys, filtered only by driver. dtmovimento is cast so both date columns share
            // one type in the UNION ALL. The vehicle code is upper-cased to match the registered
            // code, only active vehicles count, and the most recent date wins.
            PgSqlDataReader dr = Sql("SELECT v.codigo, v.modelo FROM (SELECT veiculo, dtmovimento::timestamptz AS dt FROM veiculo_saidachegada WHERE grupo = @p0 AND empresa = @p1 AND motorista = @p2 " +
                "UNION ALL SELECT veiculo, dtinicio FROM jornada WHERE motorista = @p2) u JOIN veiculo v ON v.grupo = @p0 AND v.empresa = @p1 AND v.codigo = upper(u.veiculo) AND v.ativo " +
                "ORDER BY u.dt DESC LIMIT 1", pGrupo, pEmpresa, pMotorista);
            // When no active vehicle matches, the result carries only default values.
            if (!dr.Read())
                return new retornoSugerirVeiculo();
            return new retornoSugerirVeiculo { encontrado = true, placa = Convert.ToString(dr["codigo"]), modelo = Convert.ToString(dr["modelo"]) };
        }

        /// <summary>
        /// Grava o arquivo enviado em Base64 para o documento indicado pelas chaves (data de emissão dd/MM/yyyy)
        /// </summary>
        public RetornoCodigo integraArquivo(int pTipoDocumento, int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pDiferenciadorNumero, int pSerie,
            int pNumeroSequencia, int pNumeroSequenciaItem, string pCnpjCpfCodigo, string pDtEmissao, string pNomeArquivo, string pExtensao, string pConteudo,
            int pNumeroSequenciaItemItem, int pFilialDigitado, int pUnidadeDigitado, int pTipoArquivoBinario)
        {
            // Invalid Base64 makes FromBase64String throw before anything is written.
            byte[] conteudo = Convert.FromBase64String(pConteudo);
            // An empty issue date is stored as null. Otherwise the text must match dd/MM/yyyy
            // exactly, so a single-digit day or month without a leading zero makes ParseExact
            // throw.
            object emissao = string.IsNullOrEmpty(pDtEmissao) ? null : (object)DateTime.ParseExact(pDtEmissao, "dd/MM/yyyy", CultureInfo.InvariantCulture);
            // The 18 values map in order to @p0 through @p17, with the sequence number cast to
            // long. RETURNING id supplies the new file's identifier.
            PgSqlDataReader dr = Sql("INSERT INTO arquivobinario (tipodocumento, grupo, empresa, filial, unidade, diferenciadornumero, serie, numerosequencia, numerosequenciaitem, " +
                "cnpjcpfcodigo, dtemissao, nomearquivo, extensao, conteudo, numerosequenciaitemitem, filialdigitado, unidadedigitado, tipoarquivobinario) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15, @p16, @p17) RETURNING id",
                pTipoDocumento, pGrupo, pEmpresa, pFilial, pUnidade, pDiferenciadorNumero, pSerie, (long)pNumeroSequencia, pNumeroSequenciaItem,
                pCnpjCpfCodigo, emissao, pNomeArquivo, pExtensao, conteudo, pNumeroSequenciaItemItem, pFilialDigitado, pUnidadeDigitado, pTipoArquivoBinario);
            dr.Read();
            return new RetornoCodigo { sucesso = true, mensagem = "Arquivo integrado.", codigo = Convert.ToInt32(dr["id"]) };
        }

        /// <summary>
        /// Envia a notificação ao dispositivo gravado com o código informado
        /// </summary>
        public RetornoPadrao enviaNotificacao(string pTitulo, string pCorpo, string pIdDispositivo)
        {
            int codigo;
            // The device id arrives as text. A non-numeric value skips the query and leaves dr
            // null, and devices with an empty registration id are excluded, so both cases answer
            // "Dispositivo não encontrado."
            PgSqlDataReader dr = int.TryParse(pIdDispositivo, out codigo) ? Sql("SELECT idfirebase FROM avamobile_dispositivo WHERE codigo = @p0 AND idfirebase <> ''", codigo) : null;
            if (dr == null || !dr.Read())
                return new RetornoPadrao { mensagem = "Dispositivo não encontrado." };
            return EnviarAoServico(Convert.ToString(dr["idfirebase"]), pTitulo, pCorpo);
        }

        /// <summary>
        /// Envia a notificação a todos os dispositivos gravados
        /// </summary>
        public RetornoPadrao enviaNotificacaoTodosDispositivos(string pTitulo, string pCorpo)
        {
            // DISTINCT sends once per registration id, even if several device rows share it.
            PgSqlDataReader dr = Sql("SELECT DISTINCT idfirebase FROM avamobile_dispositivo WHERE idfirebase <> ''");
            // Only deliveries the service accepted are counted, and sucesso is true regardless.
            // For example, 3 ids with 2 accepted report "2 notificação(ões) enviada(s)."
            int enviadas = 0;
            while (dr.Read())
                if (EnviarAoServico(Convert.ToString(dr["idfirebase"]), pTitulo, pCorpo).sucesso)
                    enviadas++;
            return new RetornoPadrao { sucesso = true, mensagem = enviadas + " notificação(ões) enviada(s)." };
        }

        /// <summary>
        /// Envia ao serviço de notificações (Firebase Cloud Messaging, HTTP legado; endereço na configuração "urlNotificacao")
        /// </summary>
        private static RetornoPadrao EnviarAoServico(string pIdRegistro, string pTitulo, string pCorpo)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            // UTF-8 keeps accented titles and bodies intact in the request body.
            using (WebClient cliente = new WebClient { Encoding = Encoding.UTF8 })
            {
                cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The body is {to, notification: {title, body}}. UploadString posts it and returns
                // the reply text.
                string resposta = cliente.UploadString(ConfigurationManager.AppSettings["urlNotificacao"],
                    json.Serialize(new { to = pIdRegistro, notification = new { title = pTitulo, body = pCorpo } }));
                Dictionary<string, object> ret = json.Deserialize<Dictionary<string, object>>(resposta);
                // The reply must have a numeric "success" entry, and a value above zero counts as
                // delivered. A reply without that key throws KeyNotFoundException.
                bool ok = Convert.ToInt32(ret["success"]) > 0;
                return new RetornoPadrao { sucesso = ok, mensagem = ok ? "Notificação enviada." : "Notificação recusada pelo serviço." };
            }
        }

        /// <summary>
        /// Grava ou atualiza o dispositivo do usuário (chave: usuário e número de série); devolve o código do dispositivo
        /// </summary>
        public RetornoCodigo informacaoDispositivo(string pVersaoApp, string pVersaoWs, string pMarca, string pModelo, string pVersaoSo,
            string pIdFirebase, int pCodigoUsuario, string pNumeroSerial, string pContaEmail, string pContatoTelefone)
        {
            // Upsert on (codigousuario, numeroserial). A new pair inserts a row; an existing pair
            // updates the remaining fields and dtatualizacao. Either way RETURNING codigo gives
            // the device code. A null serial is stored as '', so it still takes part in the key.
            PgSqlDataReader dr = Sql("INSERT INTO avamobile_dispositivo (versaoapp, versaows, marca, modelo, versaoso, idfirebase, codigousuario, numeroserial, contaemail, contatotelefone) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9) ON CONFLICT (codigousuario, numeroserial) DO UPDATE SET versaoapp = @p0, versaows = @p1, marca = @p2, " +
                "modelo = @p3, versaoso = @p4, idfirebase = @p5, contaemail = @p8, contatotelefone = @p9, dtatualizacao = now() RETURNING codigo",
                pVersaoApp, pVersaoWs, pMarca, pModelo, pVersaoSo, pIdFirebase, pCodigoUsuario, pNumeroSerial ?? "", pContaEmail, pContatoTelefone);
            dr.Read();
            return new RetornoCodigo { sucesso = true, mensagem = "Dispositivo gravado.", codigo = Convert.ToInt32(dr["codigo"]) };
        }
    }
}
