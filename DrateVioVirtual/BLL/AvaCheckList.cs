using System;
using System.Collections.Generic;
using System.Linq;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.IntegracaoProlog.Checklist;
using AC = DrateVio.Virtual.Types.AvaMobile.AvaCheckList;

namespace DrateVio.Virtual.BLL
{
    /// <summary>
    /// Checklists (avaliações) dos veículos feitos pelo aplicativo; o trabalho fica com DAL.IntegracaoProlog.Checklist
    /// </summary>
    public class AvaCheckList : BaseBLL
    {
        private readonly DAL.IntegracaoProlog.Checklist checklist;

        public AvaCheckList(AvaConnection pConexao) : base(pConexao)
        {
            checklist = new DAL.IntegracaoProlog.Checklist(pConexao);
        }

        /// <summary>
        /// Abre (ou retoma a aberta hoje) a avaliação de saída do veículo e devolve as questões com as alternativas; grava a posição do aparelho
        /// </summary>
        public PerguntasAlternativasQuestionario adicionarAvaliacaoQuestao(int pGrupo, int pEmpresa, string pVeiculo, string pCliente, int pVinculo, int pUsuario, double pLatitude, double pLongitude)
        {
            PerguntasAlternativasQuestionario ret = checklist.adicionarAvaliacaoQuestao(pGrupo, pEmpresa, pVeiculo, pCliente, pVinculo, pUsuario, "Saida");
            if (ret.sucesso)
            {
                int codigo = ret.veiculoQuestoes.SelectMany(v => v.questoes).Select(q => q.codigoAvaliacao).FirstOrDefault(c => c > 0);
                Sql("UPDATE avaliacao SET latitude = @p3, longitude = @p4 WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2", pGrupo, pEmpresa, codigo, pLatitude, pLongitude);
            }
            return ret;
        }

        /// <summary>
        /// Abre uma avaliação de saída do veículo com a posição do aparelho e devolve as alternativas de resposta
        /// </summary>
        public AdicionarAvaliacaoResposta adicionarAvaliacaoResposta(int pGrupo, int pEmpresa, string pVeiculo, string pCliente, int pVinculo, int pUsuario, double pLatitude, double pLongitude)
        {
            return checklist.adicionarQuestionarioResposta(pGrupo, pEmpresa, pVeiculo, pCliente, pVinculo, pUsuario, pLatitude, pLongitude);
        }

        /// <summary>
        /// Questionários que valem para o veículo ativo, com o cliente e o vínculo de cada um
        /// </summary>
        public AC.RetornoBuscaQuestionarioVeiculo buscaQuestionarioVeiculo(int pGrupo, int pEmpresa, string pVeiculo)
        {
            AC.RetornoBuscaQuestionarioVeiculo ret = new AC.RetornoBuscaQuestionarioVeiculo { questionarios = new List<Questionario>() };
            PgSqlDataReader dr = Sql("SELECT q.codigo, q.descricao, vq.cnpjcpfcodigo, vq.vinculocnpjcpfcodigo, c.razaosocial " +
                "FROM veiculo_questionario vq JOIN questionario q ON q.codigo = vq.questionario " +
                "JOIN veiculo v ON (v.grupo, v.empresa, v.codigo) = (vq.grupo, vq.empresa, vq.veiculo) AND v.ativo " +
                "LEFT JOIN cadastro c ON c.codigo = vq.cnpjcpfcodigo " +
                "WHERE vq.grupo = @p0 AND vq.empresa = @p1 AND vq.veiculo = @p2 ORDER BY q.codigo", pGrupo, pEmpresa, pVeiculo);
            while (dr.Read())
                ret.questionarios.Add(new Questionario
                {
                    codigoQuestionario = Convert.ToInt32(dr["codigo"]),
                    descricao = Convert.ToString(dr["descricao"]),
                    cliente = Convert.ToString(dr["cnpjcpfcodigo"]),
                    vinculoCliente = dr["vinculocnpjcpfcodigo"] as int?,
                    nomeCliente = Convert.ToString(dr["razaosocial"])
                });
            ret.sucesso = ret.questionarios.Count > 0;
            return ret;
        }

        /// <summary>
        /// Grava as respostas enviadas: todas ou nenhuma
        /// </summary>
        public AC.RetornoEnviaRespostaAvaliacao enviaRespostaAvaliacao(AC.ItemAvaliacaoResponder[] pRespostas)
        {
            if (pRespostas == null || pRespostas.Length == 0)
                return new AC.RetornoEnviaRespostaAvaliacao();
            return EmTransacao(() => pRespostas.All(r =>
                checklist.enviaRespostaAvaliacao(r.codigoAvaliacao, r.sequenciaQuestao, r.codigoResposta, r.usuario, r.observacao).sucesso));
        }

        /// <summary>
        /// Finaliza a avaliação aberta com o odômetro do veículo; falha se ela não existe ou já foi finalizada
        /// </summary>
        public AC.RetornoEnviaRespostaAvaliacao finalizarAvaliacao(int pGrupo, int pEmpresa, int pAvaliacao, int pUsuario, int pOdometro)
        {
            AC.RetornoEnviaRespostaAvaliacao ret = new AC.RetornoEnviaRespostaAvaliacao();
            ret.sucesso = Sql("SELECT 1 FROM avaliacao WHERE grupo = @p0 AND empresa = @p1 AND codigo = @p2 AND dtfinalizacao IS NULL", pGrupo, pEmpresa, pAvaliacao).Read();
            if (ret.sucesso)
                checklist.finalizaAvaliacao(pGrupo, pEmpresa, pAvaliacao, pUsuario, null, pOdometro);
            return ret;
        }

        /// <summary>
        /// Grava a resposta de uma questão e as suas imagens (na tabela de arquivos binários, pela avaliação e questão)
        /// </summary>
        public AC.RetornoEnviaRespostaAvaliacao enviaRespostaAvaliacaoItem(int pGrupo, int pEmpresa, int pCodigo, int pSequencia, int pUsuario, int pResposta, string pObservacao, Types.AvaMobile.AvaMobile.Imagem[] pImagens)
        {
            pImagens = pImagens ?? new Types.AvaMobile.AvaMobile.Imagem[0];
            byte[][] conteudos = pImagens.Select(i => Convert.FromBase64String(i.conteudo)).ToArray();
            return EmTransacao(() =>
            {
                if (!checklist.enviaRespostaAvaliacao(pCodigo, pSequencia, pResposta, pUsuario, pObservacao).sucesso)
                    return false;
                for (int i = 0; i < pImagens.Length; i++)
                    Sql("INSERT INTO arquivobinario (grupo, empresa, numerosequencia, numerosequenciaitem, numerosequenciaitemitem, nomearquivo, extensao, conteudo) " +
                        "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)", pGrupo, pEmpresa, pCodigo, pSequencia, i + 1, pImagens[i].nomearquivo, pImagens[i].extensao, conteudos[i]);
                return true;
            });
        }

        /// <summary>
        /// Executa a gravação numa transação, confirmada só se ela der certo
        /// </summary>
        private AC.RetornoEnviaRespostaAvaliacao EmTransacao(Func<bool> pGravar)
        {
            AC.RetornoEnviaRespostaAvaliacao ret = new AC.RetornoEnviaRespostaAvaliacao();
            Conexao.BeginTransaction();
            try
            {
                ret.sucesso = pGravar();
            }
            finally
            {
                if (ret.sucesso)
                    Conexao.CommitTransaction();
                else
                    Conexao.RollbackTransaction();
            }
            return ret;
        }
    }
}
