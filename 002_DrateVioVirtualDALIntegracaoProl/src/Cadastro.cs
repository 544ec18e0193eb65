/*
 * Reads vehicle and user registration data for the same integration. Each method builds a query
 * string, runs it on the inherited AvaConection through Generico.SelectByQueryString and maps
 * every returned row into a result object. Four methods call PostgreSQL functions: vehicle types,
 * plates of a type, active vehicles and a vehicle's tires. The fifth joins usuario to cadastro
 * directly. String inputs go through Escapar into E'...' literals, and each result's sucesso flag
 * starts false and becomes true only once a row is read.
 */
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.IntegracaoProlog.Cadastro;
using DrateVio.Virtual.Util;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DrateVio.Virtual.DAL.IntegracaoProlog
{
    public class Cadastro : BaseDALFactory
    {
        public Cadastro(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Same escaping as Afericao.Escapar: backslashes and single quotes are doubled for E'...'
        /// literals, and null stays null, which AppendFormat writes as an empty literal.
        /// </summary>
        private static string Escapar(string valor)
        {
            return valor == null ? null : valor.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Sequencia - Codigo que será utilizando no futuro para pegar o veiculos desse tipo Exemplo: 2
        /// Descrição - Descrição do Item 
        /// </summary>
        /// <returns>
        /// Retorna Todos os Tipos de Veiculo
        /// </returns>
        public TiposVeiculo buscarTiposVeiculo()
        {
            TiposVeiculo RETORNO = new TiposVeiculo();
            List<TiposVeiculo.TipoVeiculo> tiposVeiculo = new List<TiposVeiculo.TipoVeiculo>();
            StringBuilder SQL = new StringBuilder();

            RETORNO.sucesso = false;

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM cyrotra.fnc_listar_tipoveiculo() ");

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                    // sucesso true means at least one type came back; tiposVeiculo is assigned
                    // even when the list is empty.
                    RETORNO.sucesso = true;

                    TiposVeiculo.TipoVeiculo t = new TiposVeiculo.TipoVeiculo();
                    // codigo is kept as text, which is the form buscarVeiculosTipo takes for its
                    // tipoVeiculo argument.
                    t.codigo = Convert.ToString(dr["codigo"]);
                    t.nome = Convert.ToString(dr["descricao"]);

                    tiposVeiculo.Add(t);
                }
            }

            RETORNO.tiposVeiculo = tiposVeiculo;

            return RETORNO;
        }


        /// <summary>
        /// Retorna as placas dos veiculos do tipo informado
        /// </summary>
        /// <param name="tipoVeiculo"></param>
        /// <returns></returns>
        public VeiculoTipo buscarVeiculosTipo(string tipoVeiculo)
        {
            VeiculoTipo RETORNO = new VeiculoTipo();
            List<string> veiculos = new List<string>();
            StringBuilder SQL = new StringBuilder();

            RETORNO.sucesso = false;

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM cyrotra.fnc_listar_veiculos( ");
            // A null tipoVeiculo is sent as E'', so the function receives an empty string rather
            // than NULL.
            SQL.AppendFormat(" E'{0}') ", Escapar(tipoVeiculo));

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                    RETORNO.sucesso = true;

                    // Only the placa column is read, and plates are added in the order and number
                    // the function returns them, duplicates included.
                    String placa = Convert.ToString(dr["placa"]);

                    veiculos.Add(placa);
                }
            }

            RETORNO.veiculos = veiculos;

            return RETORNO;
        }


        /// <summary>
        /// Retorna veiculo(placa, marcador, dtUltimaAfericao, modelo, quantidadePneu, tipoVeiculo(codigo, nome))
        /// </summary>
        /// <param name="codigo"></param>
        /// <param name="placa"></param>
        /// <returns></returns>
        public VeiculosAtivos buscarVeiculosAtivo(string codigo, string placa)
        {
            VeiculosAtivos RETORNO = new VeiculosAtivos();
            StringBuilder SQL = new StringBuilder();

            RETORNO.sucesso = false;

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM fnc_integracaoprolog_cadastro_veiculo( ");
            // Both filters go in as escaped text literals; a null codigo or placa is sent as an
            // empty string.
            SQL.AppendFormat(" E'{0}', ", Escapar(codigo));
            SQL.AppendFormat(" E'{0}') ", Escapar(placa));

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                    RETORNO.sucesso = true;

                    Veiculo veiculo = new Veiculo();
                    veiculo.placa = Convert.ToString(dr["veiculo"]);
                    // marcador and quantidadepneu are converted without a guard, so a NULL in
                    // either throws out of the method.
                    veiculo.marcador = Convert.ToInt32(dr["marcador"]);
                    veiculo.dtUltimaAfericao = Convert.ToString(dr["dtultimaafericao"]);
                    veiculo.modelo = Convert.ToString(dr["modelo"]);
                    veiculo.quantidadePneu = Convert.ToInt32(dr["quantidadepneu"]);

                    TiposVeiculo.TipoVeiculo t = new TiposVeiculo.TipoVeiculo();
                    t.codigo = Convert.ToString(dr["tipoveiculo"]);
                    t.nome = Convert.ToString(dr["tipoveiculodescricao"]);

                    veiculo.tipoVeiculo = t;

                    // Add relies on a new VeiculosAtivos already holding a ListaVeiculos list,
                    // since nothing in this method creates it.
                    RETORNO.ListaVeiculos.Add(veiculo);
                }
            }

            return RETORNO;
        }


        /// <summary>
        /// Retorna os pneus do veiculo informado
        /// </summary>
        /// <param name="veiculo"></param>
        /// <returns></returns>
        public PneusVeiculo buscarPneusVeiculo(string veiculo)
        {
            PneusVeiculo RETORNO = new PneusVeiculo();
            StringBuilder SQL = new StringBuilder();

            RETORNO.sucesso = false;

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM fnc_integracaoprolog_cadastro_pneus( ");
            SQL.AppendFormat(" E'{0}') ", Escapar(veiculo));

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                    RETORNO.sucesso = true;

                    Pneu pneu = new Pneu();
                    pneu.numeroFogo = Convert.ToString(dr["numerofogo"]);
                    pneu.posicao = Convert.ToString(dr["posicao"]);
                    // All four groove depths, vidapneu and pressao are converted without a guard,
                    // unlike the per-column try blocks in
                    // Afericao.buscarAfericoesFiltroEspecifico, so any NULL throws.
                    pneu.sulco1 = Convert.ToDouble(dr["sulco1"]);
                    pneu.sulco2 = Convert.ToDouble(dr["sulco2"]);
                    pneu.sulco3 = Convert.ToDouble(dr["sulco3"]);
                    pneu.sulco4 = Convert.ToDouble(dr["sulco4"]);
                    pneu.vidaPneu = Convert.ToInt32(dr["vidapneu"]);
                    pneu.pressaoRecomendada = Convert.ToInt32(dr["pressao"]);

                    // As with ListaVeiculos, Pneus must already exist on a new PneusVeiculo for
                    // this Add to work.
                    RETORNO.Pneus.Add(pneu);
                }
            }

            return RETORNO;
        }


        /// <summary>
        /// PRECISA DO CPF E DA DATA DE NASCIMENTO DO USUARIO
        /// </summary>
        /// <returns>RETORNO.CODIGO é o CODIGO DO USUARIO</returns>
        public UsuarioIntegracao buscarUsuarioIntegracao(string cpf, string dataNascimento)
        {
            UsuarioIntegracao RETORNO = new UsuarioIntegracao();
            // codigo stays 0 when no row matches, so 0 together with sucesso false means no user
            // was found.
            int codigo = 0;
            RETORNO.sucesso = false;

            StringBuilder SQL = new StringBuilder();
            SQL.AppendFormat(" SELECT  usuario.codigo AS codigousuario ");
            SQL.AppendFormat(" FROM usuario ");
            SQL.AppendFormat(" JOIN cadastro ");
            // The user is linked to the registration row whose codigo equals
            // usuario.cnpjcpfcodigoausuarioexterno.
            SQL.AppendFormat(" ON usuario.cnpjcpfcodigoausuarioexterno = cadastro.codigo ");
            SQL.AppendFormat(" WHERE ");
            // The CPF is matched against cadastro.codigo and the birth date against dtnascimento
            // as a text literal, so dataNascimento must be in a form the database accepts for that
            // column.
            SQL.AppendFormat(" cadastro.codigo = E'{0}' ", Escapar(cpf));
            SQL.AppendFormat(" AND cadastro.dtnascimento = E'{0}' ", Escapar(dataNascimento));

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                // If several users match, the last row read decides codigo.
                while (dr.Read())
                {
                    codigo = Convert.ToInt32(dr["codigousuario"]);
                    RETORNO.sucesso = true;
                }
            }

            RETORNO.codigo = codigo;
            return RETORNO;
        }

    }
}
