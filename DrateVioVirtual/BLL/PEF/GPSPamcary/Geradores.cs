/*
 * Builds Pamcard requests as key/value tags for contracts, trips, installments and toll
 * operations, without sending them. GeradorPamcard holds the shared blocks. Identificacao starts
 * most requests with the client trip id, plus the unit's CNPJ tags when asked. AdicionarPartes,
 * AdicionarValores and AdicionarRota add the parties, the amounts and installments, and the route.
 * The subclasses combine these blocks. The ones that take only keys reload the contract through
 * the BLL's PEF.ContratoFrete.CarregarDadosGenericos, so they throw when the contract is missing.
 * AdicionarFilial, AdicionarRota and one toll method also query the database through Conexao.
 */
using System;
using System.Globalization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.PEF.GPSPamcary;
using TiposPEF = DrateVio.Virtual.Types.PEF;

namespace DrateVio.Virtual.BLL.PEF.GPSPamcary
{
    /// <summary>
    /// Base dos geradores de requisições da Pamcard: identificação da viagem e dados lidos do banco
    /// </summary>
    public abstract class GeradorPamcard : BaseBLL
    {
        protected GeradorPamcard(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Valor monetário no formato da Pamcard (ponto decimal)
        /// </summary>
        protected static string Valor(decimal pValor)
        {
            // Two fixed decimals with a dot and no grouping, whatever the current culture. For
            // example, 1234.5 gives "1234.50".
            return pValor.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tags da filial (documento da unidade), quando pedidas e a unidade tem CNPJ
        /// </summary>
        protected void AdicionarFilial(RequisicaoPamcard pRequisicao, int pGrupo, int pEmpresa, int pFilial, int pUnidade, bool pTagsFilial)
        {
            // Without pTagsFilial no query is made at all.
            if (!pTagsFilial)
                return;
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT cnpj FROM unidade WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3", pGrupo, pEmpresa, pFilial, pUnidade);
            // If the unit row is missing, no tags are added and no error is raised. The cnpj value
            // is passed on exactly as read.
            if (dr.Read())
            {
                pRequisicao.Adicionar("viagem.unidade.documento.tipo", 1);
                pRequisicao.Adicionar("viagem.unidade.documento.numero", dr["cnpj"]);
            }
        }

        /// <summary>
        /// Requisição identificando a viagem do contrato (id do cliente e, com pTagsFilial, a filial)
        /// </summary>
        protected RequisicaoPamcard Identificacao(TiposPEF.PEF pPef, bool pTagsFilial)
        {
            RequisicaoPamcard req = new RequisicaoPamcard();
            // The client id joins grupo, empresa and sequence with hyphens. For example, 1, 2 and
            // 350 give "1-2-350".
            req.Adicionar("viagem.id.cliente", pPef.Grupo + "-" + pPef.Empresa + "-" + pPef.SequenciaPEF);
            AdicionarFilial(req, pPef.Grupo, pPef.Empresa, pPef.Filial, pPef.Unidade, pTagsFilial);
            return req;
        }

        protected RequisicaoPamcard Identificacao(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            // Loads the whole contract (three queries) so the filial and unidade are known for the
            // unit tags.
            return Identificacao(PEF.ContratoFrete.CarregarDadosGenericos(Conexao, pGrupo, pEmpresa, pSequenciaPEF), pTagsFilial);
        }

        /// <summary>
        /// Contratado, motorista, veículo e documentos
        /// </summary>
        protected static void AdicionarPartes(RequisicaoPamcard pRequisicao, TiposPEF.PEF pPef)
        {
            pRequisicao.Adicionar("viagem.contratado.documento.numero", pPef.Contratado);
            pRequisicao.Adicionar("viagem.contratado.nome", pPef.NomeContratado);
            pRequisicao.Adicionar("viagem.contratado.rntrc", pPef.RNTRC);
            pRequisicao.Adicionar("viagem.motorista.documento.numero", pPef.Motorista);
            pRequisicao.Adicionar("viagem.motorista.nome", pPef.NomeMotorista);
            pRequisicao.Adicionar("viagem.veiculo.placa", pPef.Placa);
            pRequisicao.Adicionar("viagem.veiculo.categoria", pPef.CategoriaVeiculo);
            // The count tag comes first, then one tag per document numbered from 1. Two documents
            // give viagem.documento1.numero and viagem.documento2.numero.
            pRequisicao.Adicionar("viagem.documento.qtde", pPef.Documentos.Count);
            for (int i = 0; i < pPef.Documentos.Count; i++)
                pRequisicao.Adicionar("viagem.documento" + (i + 1) + ".numero", pPef.Documentos[i]);
        }

        /// <summary>
        /// Valor do frete e parcelas
        /// </summary>
        protected static void AdicionarValores(RequisicaoPamcard pRequisicao, TiposPEF.PEF pPef)
        {
            pRequisicao.Adicionar("viagem.frete.valor", Valor(pPef.ValorFrete));
            pRequisicao.Adicionar("viagem.parcela.qtde", pPef.Parcelas.Count);
            for (int i = 0; i < pPef.Parcelas.Count; i++)
            {
                // Installment tags are numbered from 1 in the loaded order.
                string chave = "viagem.parcela" + (i + 1) + ".";
                // The client number uses NumeroParcela. For example, filial 1, unidade 3 and
                // sequence 45 give "1-3-45", the same form that Parcela.Identificacao sends later.
                pRequisicao.Adicionar(chave + "numero.cliente", NumeroParcela(pPef.Parcelas[i].Filial, pPef.Parcelas[i].Unidade, pPef.Parcelas[i].SequenciaContaAPagar));
                pRequisicao.Adicionar(chave + "valor", Valor(pPef.Parcelas[i].Valor));
                // A null due date passes null as the tag value.
                pRequisicao.Adicionar(chave + "data", pPef.Parcelas[i].Vencimento?.ToString("dd/MM/yyyy"));
            }
        }

        /// <summary>
        /// Origem, destino e distância do trajeto
        /// </summary>
        protected void AdicionarRota(RequisicaoPamcard pRequisicao, int pGrupo, int pEmpresa, int pTrajeto)
        {
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao,
                "SELECT * FROM trajeto WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2", pGrupo, pEmpresa, pTrajeto);
            // An unknown trajeto throws, so the whole request fails rather than going out without
            // a route.
            if (!dr.Read())
                throw new Exception("Trajeto " + pTrajeto + " não encontrado.");
            pRequisicao.Adicionar("viagem.rota.nome", dr["descricao"]);
            pRequisicao.Adicionar("viagem.rota.origem.cidade.ibge", dr["ibgeorigem"]);
            pRequisicao.Adicionar("viagem.rota.destino.cidade.ibge", dr["ibgedestino"]);
            pRequisicao.Adicionar("viagem.rota.distancia", dr["distancia"]);
        }

        /// <summary>
        /// This single format is shared by AdicionarValores and the installment requests, so both
        /// produce the same number for the same contaapagar row.
        /// </summary>
        protected static string NumeroParcela(int pFilial, int pUnidade, int pSequencia)
        {
            return pFilial + "-" + pUnidade + "-" + pSequencia;
        }
    }

    /// <summary>
    /// Requisições do contrato de frete (viagem com CIOT, valores e parcelas)
    /// </summary>
    public class ContratoFrete : GeradorPamcard
    {
        public ContratoFrete(AvaConnection pConexao) : base(pConexao) { }

        public RequisicaoPamcard GerarInclusao(TiposPEF.PEF pPef)
        {
            // Inclusion always sends the unit tags, and it uses the contract the caller already
            // loaded.
            RequisicaoPamcard req = Identificacao(pPef, true);
            AdicionarPartes(req, pPef);
            AdicionarValores(req, pPef);
            // The toll payment form goes only in the inclusion request.
            req.Adicionar("viagem.pedagio.forma", pPef.formapagamentovalepedagio);
            // The route block is added only when the contract has a trajeto. It queries the
            // trajeto table and throws if the row is missing.
            if (pPef.Trajeto.HasValue)
                AdicionarRota(req, pPef.Grupo, pPef.Empresa, pPef.Trajeto.Value);
            return req;
        }

        public RequisicaoPamcard GerarAlteracao(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            // The alteration reloads the contract and resends only the parties, with no amounts.
            TiposPEF.PEF pef = PEF.ContratoFrete.CarregarDadosGenericos(Conexao, pGrupo, pEmpresa, pSequenciaPEF);
            RequisicaoPamcard req = Identificacao(pef, pTagsFilial);
            AdicionarPartes(req, pef);
            return req;
        }

        /// <summary>
        /// Sends only the freight value and the installments, with no parties.
        /// </summary>
        public RequisicaoPamcard GerarAlteracaoValores(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            TiposPEF.PEF pef = PEF.ContratoFrete.CarregarDadosGenericos(Conexao, pGrupo, pEmpresa, pSequenciaPEF);
            RequisicaoPamcard req = Identificacao(pef, pTagsFilial);
            AdicionarValores(req, pef);
            return req;
        }

        public RequisicaoPamcard GerarCancelamento(int pGrupo, int pEmpresa, long pSequenciaPEF, string pMotivo, bool pTagsFilial)
        {
            // Cancellation loads the contract through the key-based Identificacao, then adds the
            // reason.
            RequisicaoPamcard req = Identificacao(pGrupo, pEmpresa, pSequenciaPEF, pTagsFilial);
            req.Adicionar("viagem.cancelamento.motivo", pMotivo);
            return req;
        }

        public RequisicaoPamcard GerarConsulta(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            return Identificacao(pGrupo, pEmpresa, pSequenciaPEF, pTagsFilial);
        }

        public RequisicaoPamcard GerarEncerramento(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            // Closing produces exactly the same request as a query.
            return GerarConsulta(pGrupo, pEmpresa, pSequenciaPEF, pTagsFilial);
        }
    }

    /// <summary>
    /// Requisições da viagem (sem valores nem parcelas)
    /// </summary>
    public class Viagem : GeradorPamcard
    {
        public Viagem(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Like contract inclusion, but without amounts, toll form or route.
        /// </summary>
        public RequisicaoPamcard GerarInclusaoViagem(TiposPEF.PEF pPef)
        {
            RequisicaoPamcard req = Identificacao(pPef, true);
            AdicionarPartes(req, pPef);
            return req;
        }

        public RequisicaoPamcard GerarAlteracaoViagem(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            // Delegates to the contract generator on the same connection, so both paths build
            // identical tags.
            return new ContratoFrete(Conexao).GerarAlteracao(pGrupo, pEmpresa, pSequenciaPEF, pTagsFilial);
        }

        public RequisicaoPamcard GerarConsultaViagem(int pGrupo, int pEmpresa, long pSequenciaPEF, bool pTagsFilial)
        {
            return new ContratoFrete(Conexao).GerarConsulta(pGrupo, pEmpresa, pSequenciaPEF, pTagsFilial);
        }
    }

    /// <summary>
    /// Requisições das parcelas do contrato
    /// </summary>
    public class Parcela : GeradorPamcard
    {
        public Parcela(AvaConnection pConexao) : base(pConexao) { }

        private RequisicaoPamcard Identificacao(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia, bool pTagsFilial)
        {
            // The contract sequence comes from ContaAPagar.ObterSequenciaPEF for this installment
            // key, and the base four-argument Identificacao then reloads that contract.
            RequisicaoPamcard req = Identificacao(pGrupo, pEmpresa, ContaAPagar.ObterSequenciaPEF(Conexao, pGrupo, pEmpresa, pFilial, pUnidade, pSequencia), pTagsFilial);
            // Same client number that AdicionarValores sent at inclusion, so the administrator can
            // match the installment.
            req.Adicionar("viagem.parcela.numero.cliente", NumeroParcela(pFilial, pUnidade, pSequencia));
            return req;
        }

        public RequisicaoPamcard GerarAlteracaoDeParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia, int pSituacao, bool pTagsFilial)
        {
            RequisicaoPamcard req = Identificacao(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pTagsFilial);
            // The status id is added after the identification tags.
            req.Adicionar("viagem.parcela.status.id", pSituacao);
            return req;
        }

        /// <summary>
        /// The query and payment requests below build identical tags.
        /// </summary>
        public RequisicaoPamcard GerarConsultaDeParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia, bool pTagsFilial)
        {
            return Identificacao(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pTagsFilial);
        }

        public RequisicaoPamcard GerarPagamentoDeParcela(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pSequencia, bool pTagsFilial)
        {
            return Identificacao(pGrupo, pEmpresa, pFilial, pUnidade, pSequencia, pTagsFilial);
        }
    }

    /// <summary>
    /// Requisições de pedágio, rota, RNTRC e tag
    /// </summary>
    public class Pedagio : GeradorPamcard
    {
        public Pedagio(AvaConnection pConexao) : base(pConexao) { }

        public RequisicaoPamcard GerarAlteracaoDePedagio(int pGrupo, int pEmpresa, long pSequenciaPEF, int pSituacao)
        {
            // Toll status changes always send the unit tags.
            RequisicaoPamcard req = Identificacao(pGrupo, pEmpresa, pSequenciaPEF, true);
            req.Adicionar("viagem.pedagio.status", pSituacao);
            return req;
        }

        public RequisicaoPamcard GerarBuscarValorValePedagio(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pCategoria, int pTrajeto)
        {
            // These toll requests carry no contract id. They identify the unit directly.
            RequisicaoPamcard req = new RequisicaoPamcard();
            AdicionarFilial(req, pGrupo, pEmpresa, pFilial, pUnidade, true);
            req.Adicionar("viagem.veiculo.categoria", pCategoria);
            // Throws when the trajeto is missing, as in contract inclusion.
            AdicionarRota(req, pGrupo, pEmpresa, pTrajeto);
            return req;
        }

        public RequisicaoPamcard GerarIncluirRota(int pGrupo, int pEmpresa, int pFilial, int pUnidade, int pTrajeto)
        {
            RequisicaoPamcard req = new RequisicaoPamcard();
            AdicionarFilial(req, pGrupo, pEmpresa, pFilial, pUnidade, true);
            AdicionarRota(req, pGrupo, pEmpresa, pTrajeto);
            return req;
        }

        public RequisicaoPamcard GerarConsultarRNTRC(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pCodigoCadastro)
        {
            RequisicaoPamcard req = new RequisicaoPamcard();
            AdicionarFilial(req, pGrupo, pEmpresa, pFilial, pUnidade, true);
            req.Adicionar("viagem.favorecido.documento.numero", pCodigoCadastro);
            return req;
        }

        /// <summary>
        /// No unit tags and no database access. Only the given values are sent.
        /// </summary>
        public RequisicaoPamcard GerarConsultarTagPedagio(int pGrupo, int pEmpresa, string pNumeroTag, string pPlaca, string pCodigoCadastro)
        {
            RequisicaoPamcard req = new RequisicaoPamcard();
            req.Adicionar("viagem.tag.numero", pNumeroTag);
            req.Adicionar("viagem.veiculo.placa", pPlaca);
            req.Adicionar("viagem.favorecido.documento.numero", pCodigoCadastro);
            return req;
        }

        public RequisicaoPamcard GerarIncluirAdesaoTagPedagio(int pGrupo, int pEmpresa, int pFilial, int pUnidade, string pCodigoCadastro, string pPlaca, string pCategoria, string pNumeroTag)
        {
            RequisicaoPamcard req = new RequisicaoPamcard();
            AdicionarFilial(req, pGrupo, pEmpresa, pFilial, pUnidade, true);
            req.Adicionar("viagem.favorecido.documento.numero", pCodigoCadastro);
            // The favorecido name is added only when a cadastro row exists for the code. Otherwise
            // the request goes without it.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(Conexao, "SELECT razaosocial FROM cadastro WHERE codigo = @p0", pCodigoCadastro);
            if (dr.Read())
                req.Adicionar("viagem.favorecido.nome", dr["razaosocial"]);
            req.Adicionar("viagem.veiculo.placa", pPlaca);
            req.Adicionar("viagem.veiculo.categoria", pCategoria);
            req.Adicionar("viagem.tag.numero", pNumeroTag);
            return req;
        }
    }
}
