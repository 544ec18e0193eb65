/*
 * Backs the driver mobile app: it checks the driver login by CPF, looks up a vehicle by plate,
 * lists the journey occurrence types and button names, and stores occurrences and journey events
 * sent from the device. Every query runs through Sql on the connection passed to the constructor.
 * The two sync methods parse the device date with Extensoes.LerDataApp and check that the
 * referenced rows exist before inserting with ON CONFLICT DO NOTHING, so resending a record still
 * reports success. Problems are returned in mensagem without setting sucesso, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.AvaColetaEntrega;
using DrateVio.Virtual.Types.AvaJornada;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Jornada do motorista: login no aplicativo, veículo, ocorrências e eventos de jornada sincronizados do dispositivo
    /// </summary>
    public class Jornada : BaseBLL
    {
        public Jornada(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Login do motorista: encontrado se o CPF é de um motorista, sucesso se a senha confere
        /// </summary>
        public RetornoVerificarLogin VerificarLogin(string pCpf, string pSenha)
        {
            // The CPF is the motorista code; the join to cadastro supplies the name returned on
            // success, and only the first row is read.
            PgSqlDataReader dr = Sql("SELECT m.grupo, m.empresa, m.senha, c.razaosocial FROM motorista m " +
                "JOIN cadastro c ON c.codigo = m.codigo WHERE m.codigo = @p0", pCpf);
            // With no row, encontrado stays unset, so the app can tell an unknown CPF from a wrong
            // password.
            if (!dr.Read())
                return new RetornoVerificarLogin { mensagem = "Motorista não encontrado." };
            // Convert.ToString turns a NULL senha into "", so a driver with no stored password
            // matches only an empty pSenha.
            if (Convert.ToString(dr["senha"]) != pSenha)
                return new RetornoVerificarLogin { encontrado = true, mensagem = "Senha inválida." };
            return new RetornoVerificarLogin
            {
                encontrado = true,
                sucesso = true,
                mensagem = "Login efetuado.",
                nome = Convert.ToString(dr["razaosocial"]),
                grupo = Convert.ToInt32(dr["grupo"]),
                empresa = Convert.ToInt32(dr["empresa"])
            };
        }

        /// <summary>
        /// Veículo ativo com a placa informada
        /// </summary>
        public RetornoRetornarVeiculo BuscarVeiculo(string pPlaca)
        {
            // The plate is normalized before comparing with upper(codigo): null becomes "", and "
            // abc1d23 " becomes "ABC1D23". If the plate is active in several grupo/empresa pairs,
            // the ORDER BY makes the lowest pair the one returned.
            PgSqlDataReader dr = Sql("SELECT grupo, empresa, codigo, modelo FROM veiculo WHERE upper(codigo) = @p0 AND ativo ORDER BY grupo, empresa",
                (pPlaca ?? "").Trim().ToUpperInvariant());
            // Not finding the vehicle is still sucesso = true; only encontrado tells the cases
            // apart.
            if (!dr.Read())
                return new RetornoRetornarVeiculo { sucesso = true, mensagem = "Veículo não encontrado." };
            return new RetornoRetornarVeiculo
            {
                sucesso = true,
                encontrado = true,
                veiculo = new Veiculo
                {
                    grupo = Convert.ToInt32(dr["grupo"]),
                    empresa = Convert.ToInt32(dr["empresa"]),
                    placa = Convert.ToString(dr["codigo"]),
                    modelo = Convert.ToString(dr["modelo"])
                }
            };
        }

        /// <summary>
        /// Tipos de ocorrência do grupo/empresa que são usados na jornada
        /// </summary>
        public RetornoRetornarCadastroOcorrencia buscaOcorrenciaJornada(int pGrupo, int pEmpresa)
        {
            // The list starts empty, so a grupo/empresa with no journey occurrences returns an
            // empty list rather than null.
            RetornoRetornarCadastroOcorrencia ret = new RetornoRetornarCadastroOcorrencia { sucesso = true, ocorrencias = new List<Ocorrencia>() };
            PgSqlDataReader dr = Sql("SELECT codigo, descricao FROM ocorrencia WHERE grupo = @p0 AND empresa = @p1 AND utilizajornada ORDER BY codigo", pGrupo, pEmpresa);
            while (dr.Read())
                ret.ocorrencias.Add(new Ocorrencia { codigo = Convert.ToInt32(dr["codigo"]), descricao = Convert.ToString(dr["descricao"]) });
            return ret;
        }

        /// <summary>
        /// Registra uma ocorrência de jornada enviada pelo dispositivo; a mesma ocorrência reenviada não é duplicada
        /// </summary>
        public RetornoSincronizar sincronizaOcorrencia(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pVeiculo, string pMotorista,
            string pDataOcorrencia, int pOcorrencia, decimal pLatitude, decimal pLongitude)
        {
            // A date-only yyyy-MM-dd text is rejected, because that layout is accepted only with a
            // time; dd/MM/yyyy works with or without a time.
            DateTime? data = Extensoes.LerDataApp(pDataOcorrencia);
            if (data == null)
                return new RetornoSincronizar { mensagem = "Data da ocorrência inválida: " + pDataOcorrencia };
            // This applies the same utilizajornada filter as buscaOcorrenciaJornada, so only codes
            // the app could have listed are accepted.
            if (!Sql("SELECT 1 FROM ocorrencia WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2 AND utilizajornada", pGrupo, pEmpresa, pOcorrencia).Read())
                return new RetornoSincronizar { mensagem = "Ocorrência " + pOcorrencia + " não é uma ocorrência de jornada." };
            // This checks only that the driver exists, not that it belongs to pGrupo/pEmpresa.
            if (!Sql("SELECT 1 FROM motorista WHERE codigo = @p0", pMotorista).Read())
                return new RetornoSincronizar { mensagem = "Motorista não encontrado." };
            // A duplicate under the table's unique constraints is dropped silently, and the method
            // still reports success.
            Sql("INSERT INTO jornada_ocorrencia (grupo, empresa, filial, unidade, veiculo, motorista, dtocorrencia, ocorrencia, latitude, longitude) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9) ON CONFLICT DO NOTHING",
                pGrupo, pEmpresa, pFilial, pUnidade, pVeiculo, pMotorista, data.Value, pOcorrencia, pLatitude, pLongitude);
            return new RetornoSincronizar { sucesso = true, mensagem = "Ocorrência sincronizada." };
        }

        /// <summary>
        /// Registra um evento de jornada (tipo conforme pTipoJornada). pDtinicio é a hora local do dispositivo e
        /// pFusoHorario o seu fuso em horas (ex.: -3), juntos gravados como instante; o mesmo evento reenviado não é duplicado
        /// </summary>
        public RetornoSincronizar Sincronizar(string pCpf, string pDtinicio, int pTipoJornada, int pFusoHorario, string pVeiculo, decimal pLatitude, decimal pLongitude)
        {
            // The same parsing rules as sincronizaOcorrencia apply to the start date.
            DateTime? data = Extensoes.LerDataApp(pDtinicio);
            if (data == null)
                return new RetornoSincronizar { mensagem = "Data de início inválida: " + pDtinicio };
            // Only whole-hour offsets from -12 to +14 are accepted.
            if (pFusoHorario < -12 || pFusoHorario > 14)
                return new RetornoSincronizar { mensagem = "Fuso horário inválido: " + pFusoHorario };
            if (!Sql("SELECT 1 FROM motorista WHERE codigo = @p0", pCpf).Read())
                return new RetornoSincronizar { mensagem = "Motorista não encontrado." };
            // The device local time plus the offset gives an absolute instant: 08:00 with -3 is
            // stored as 11:00 UTC. The offset is also saved on its own in fusohorario.
            Sql("INSERT INTO jornada (motorista, tipojornada, dtinicio, fusohorario, veiculo, latitude, longitude) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6) ON CONFLICT DO NOTHING",
                pCpf, pTipoJornada, new DateTimeOffset(data.Value, TimeSpan.FromHours(pFusoHorario)), pFusoHorario, pVeiculo, pLatitude, pLongitude);
            return new RetornoSincronizar { sucesso = true, mensagem = "Jornada sincronizada." };
        }

        /// <summary>
        /// Nomes dos botões de jornada do aplicativo para o grupo/empresa
        /// </summary>
        public RetornoVerificarNomenclaturaBotoes VerificarNomenclaturaBotoes(int pGrupo, int pEmpresa)
        {
            RetornoVerificarNomenclaturaBotoes ret = new RetornoVerificarNomenclaturaBotoes { botoes = new List<Botao>() };
            PgSqlDataReader dr = Sql("SELECT tipojornada, descricao FROM jornada_botao WHERE grupo = @p0 AND empresa = @p1 ORDER BY tipojornada", pGrupo, pEmpresa);
            while (dr.Read())
                ret.botoes.Add(new Botao { tipoJornada = Convert.ToInt32(dr["tipojornada"]), descricao = Convert.ToString(dr["descricao"]) });
            // sucesso is true only when at least one button row exists for the grupo/empresa.
            ret.sucesso = ret.botoes.Count > 0;
            if (!ret.sucesso)
                ret.mensagem = "Nenhuma nomenclatura de botões cadastrada para o grupo/empresa.";
            return ret;
        }
    }
}
