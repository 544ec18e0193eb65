/*
 * Wraps PostgreSQL functions for tire inspections. Each public method builds a SELECT * FROM
 * function(...) string, with numbers written in bare and strings written as E'...' literals passed
 * through Escapar. It runs the string on the inherited AvaConection through
 * Generico.SelectByQueryString and maps the returned rows into a result object whose sucesso flag
 * starts false. incluirRegistroVeiculo and incluirMedidaVeiculo send a vehicle reading and one
 * tire's measurements. The two buscar methods list inspections by filter or load one inspection
 * with its tires. The methods share no state beyond the connection held by the base class.
 */
using DrateVio.Virtual.OpenAccess;
using DrateVio.Virtual.Types.IntegracaoProlog.Afericao;
using DrateVio.Virtual.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DrateVio.Virtual.DAL.IntegracaoProlog
{
    public class Afericao : BaseDALFactory
    {

        /// <summary>
        /// The connection goes to BaseDALFactory, which exposes it as AvaConection for every query
        /// in this class.
        /// </summary>
        public Afericao(AvaConnection pConexao) : base(pConexao) { }

        /// <summary>
        /// Doubles each backslash and each single quote so the value can sit inside an E'...'
        /// literal, where backslash is an escape character; for example O'B\x becomes O''B\\x. Null
        /// stays null, and AppendFormat writes a null argument as nothing, so the literal ends up
        /// as E''.
        /// </summary>
        private static string Escapar(string valor)
        {
            return valor == null ? null : valor.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Incluir o Registro novo a ser aferido na base de dados
        /// Sempre Retornar a sequencia(int) da Medida
        /// </summary>
        /// <param name="veiculo">placa emblema e numero de fogo tudo isso em caixa alta.</param>
        /// <param name="marcador">Odometro</param>
        /// <param name="tipoMarcador">Tipo do marcador do veiculo: 0(nada), 1(Km), 2(Horimetro), 3(Milha)</param>
        /// <param name="dataMedida">Data da medida Exemplo: "13/01/2016 13:44:00"</param>
        /// <param name="colaborador">Login do colaborador</param>
        /// <returns></returns>
        public IncluirRegistroVeiculo incluirRegistroVeiculo(string veiculo, int marcador, int tipoMarcador, string carreta1, string carreta2, string carreta3, string dataMedida, string colaborador)
        {
            StringBuilder SQL = new StringBuilder();
            IncluirRegistroVeiculo RETORNO = new IncluirRegistroVeiculo();
            RETORNO.sucesso = false;

            // Argument order must match the database function's parameter list: the two ints go in
            // bare, and every string goes in as an escaped E'' literal.
            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM fnc_integracaoprolog_afericao_incluirregistro( ");
            SQL.AppendFormat(" E'{0}', ", Escapar(veiculo));
            SQL.AppendFormat(" {0}, ", marcador);
            SQL.AppendFormat(" {0},  ", tipoMarcador);
            SQL.AppendFormat(" E'{0}',  ", Escapar(carreta1));
            SQL.AppendFormat(" E'{0}',  ", Escapar(carreta2));
            SQL.AppendFormat(" E'{0}',  ", Escapar(carreta3));
            SQL.AppendFormat(" E'{0}',  ", Escapar(dataMedida));
            SQL.AppendFormat(" E'{0}')  ", Escapar(colaborador));

            // The using block disposes the reader even when a conversion inside the loop throws.
            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                // Each row overwrites all three fields, so with several rows the last one wins.
                // With no rows, sucesso stays false and sequenciaRegistro and mensagem keep their
                // defaults.
                while (dr.Read())
                {
                    RETORNO.sucesso = Convert.ToBoolean(dr["sucesso"]);
                    RETORNO.sequenciaRegistro = Convert.ToInt32(dr["sequencia"]);
                    RETORNO.mensagem = Convert.ToString(dr["mensagem"]);
                }
            }

            return RETORNO;
        }

        public AfericoesFiltro buscarAfericoesFiltro(int filial, int unidade, string dataInicial, string dataFinal, string veiculo, string tipoVeiculo, int offset, int limit)
        {
            StringBuilder SQL = new StringBuilder();
            AfericoesFiltro RETORNO = new AfericoesFiltro();
            RETORNO.sucesso = false;
            List<AfericoesFiltro.AfericaoFiltro> AFERICOESFILTRO = new List<AfericoesFiltro.AfericaoFiltro>();

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM cyrotra.fnc_listar_afericoespneus( ");
            // The two leading constant arguments are fixed at 1 here and in
            // buscarAfericoesFiltroEspecifico.
            SQL.AppendFormat(" {0}, ", 1);
            SQL.AppendFormat(" {0}, ", 1);
            SQL.AppendFormat(" {0},  ", filial);
            SQL.AppendFormat(" {0},  ", unidade);
            SQL.AppendFormat(" E'{0}',  ", Escapar(dataInicial));
            SQL.AppendFormat(" E'{0}',  ", Escapar(dataFinal));
            SQL.AppendFormat(" E'{0}',  ", Escapar(veiculo));
            SQL.AppendFormat(" E'{0}',  ", Escapar(tipoVeiculo));
            SQL.AppendFormat(" '',   ");  //ORDEM NÃO UTILIZADA
            // offset and limit are passed straight through with no range check, so paging limits
            // are whatever the database function applies.
            SQL.AppendFormat(" {0},  ", offset);
            SQL.AppendFormat(" {0}  ", limit);
            SQL.AppendFormat(" )   ");

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                    // sucesso turns true on the first row, so an empty result returns sucesso
                    // false with an empty but non-null afericoes list.
                    RETORNO.sucesso = true;

                    AfericoesFiltro.AfericaoFiltro AFERICAOFILTRO = new AfericoesFiltro.AfericaoFiltro();

                    AFERICAOFILTRO.codigoAfericao = Convert.ToInt32(dr["codigoafericao"]);
                    AFERICAOFILTRO.dataRealizacao = Convert.ToString(dr["datarealizacao"]);
                    AFERICAOFILTRO.placa = Convert.ToString(dr["veiculo"]);

                    // A kmveiculo that is NULL or not convertible to int makes Convert.ToInt32
                    // throw. The catch records 0 instead, so one bad row does not fail the whole
                    // list.
                    try
                    {
                        AFERICAOFILTRO.odometro = Convert.ToInt32(dr["kmveiculo"]);
                    }
                    catch
                    {
                        AFERICAOFILTRO.odometro = 0;
                    }

                    // The vehicle type reuses the Cadastro TipoVeiculo type, filled from the
                    // tipoveiculo code and tipoveiculodescricao columns.
                    DrateVio.Virtual.Types.IntegracaoProlog.Cadastro.TiposVeiculo.TipoVeiculo TIPOVEICULO = new DrateVio.Virtual.Types.IntegracaoProlog.Cadastro.TiposVeiculo.TipoVeiculo();
                    TIPOVEICULO.codigo = Convert.ToString(dr["tipoveiculo"]);
                    TIPOVEICULO.nome = Convert.ToString(dr["tipoveiculodescricao"]);

                    AfericoesFiltro.Colaborador COLABORADOR = new AfericoesFiltro.Colaborador();
                    COLABORADOR.cpf = Convert.ToString(dr["cpfcolaborador"]);
                    COLABORADOR.nome = Convert.ToString(dr["nomecolaborador"]);

                    AFERICAOFILTRO.colaborador = COLABORADOR;
                    AFERICAOFILTRO.tipoVeiculo = TIPOVEICULO;

                    AFERICOESFILTRO.Add(AFERICAOFILTRO);

                }
            }

            RETORNO.afericoes = AFERICOESFILTRO;

            return RETORNO;
        }

        public AfericoesFiltro buscarAfericoesFiltroEspecifico(int codigo)
        {
            StringBuilder SQL = new StringBuilder();
            AfericoesFiltro RETORNO = new AfericoesFiltro();
            RETORNO.sucesso = false;
            List<AfericoesFiltro.AfericaoFiltro> AFERICOESFILTRO = new List<AfericoesFiltro.AfericaoFiltro>();
            List<AfericoesFiltro.PneuFiltro> PNEUSFILTRO = new List<AfericoesFiltro.PneuFiltro>();

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM cyrotra.fnc_buscar_afericoespneus( ");
            SQL.AppendFormat(" {0}, ", 1);
            SQL.AppendFormat(" {0}, ", 1);
            SQL.AppendFormat(" {0})  ", codigo);

            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                // Created before the loop so that one entry is added even when no row comes back.
                // In that case it is blank, its tire list is empty and sucesso stays false.
                AfericoesFiltro.AfericaoFiltro AFERICAOFILTRO = new AfericoesFiltro.AfericaoFiltro();
                while (dr.Read())
                {
                    RETORNO.sucesso = true;

                    // Each row builds a fresh header, so after the loop only the last row's header
                    // fields remain, while every row's tire is kept in PNEUSFILTRO.
                    AFERICAOFILTRO = new AfericoesFiltro.AfericaoFiltro();

                    AFERICAOFILTRO.codigoAfericao = Convert.ToInt32(dr["codigoafericao"]);
                    AFERICAOFILTRO.dataRealizacao = Convert.ToString(dr["datarealizacao"]);
                    AFERICAOFILTRO.placa = Convert.ToString(dr["veiculo"]);

                    try
                    {
                        AFERICAOFILTRO.odometro = Convert.ToInt32(dr["kmveiculo"]);
                    }
                    catch
                    {
                        AFERICAOFILTRO.odometro = 0;
                    }

                    DrateVio.Virtual.Types.IntegracaoProlog.Cadastro.TiposVeiculo.TipoVeiculo TIPOVEICULO = new DrateVio.Virtual.Types.IntegracaoProlog.Cadastro.TiposVeiculo.TipoVeiculo();
                    TIPOVEICULO.codigo = Convert.ToString(dr["tipoveiculo"]);
                    TIPOVEICULO.nome = Convert.ToString(dr["tipoveiculodescricao"]);
                    AFERICAOFILTRO.tipoVeiculo = TIPOVEICULO;

                    AfericoesFiltro.Colaborador COLABORADOR = new AfericoesFiltro.Colaborador();
                    COLABORADOR.cpf = Convert.ToString(dr["cpfcolaborador"]);
                    COLABORADOR.nome = Convert.ToString(dr["nomecolaborador"]);
                    AFERICAOFILTRO.colaborador = COLABORADOR;

                    AfericoesFiltro.PneuFiltro PNEUFILTRO = new AfericoesFiltro.PneuFiltro();
                    PNEUFILTRO.numeroFogo = Convert.ToString(dr["numerofogopneu"]);
                    PNEUFILTRO.posicao = Convert.ToString(dr["posicaopneu"]);

                    // Pressures are read without a guard, so a NULL calibragem or
                    // pressaomodelopneu throws and ends the method.
                    PNEUFILTRO.pressao = Convert.ToInt32(dr["calibragem"]);
                    PNEUFILTRO.pressaoRecomendada = Convert.ToInt32(dr["pressaomodelopneu"]);

                    // Each groove depth has its own try, so a NULL or bad value in one column
                    // leaves only that field at its default and the other depths are still filled.
                    try
                    {
                        PNEUFILTRO.trianguloPrimeiroSulco = Convert.ToDouble(dr["sulcomm1"]);
                    }
                    catch { }
                    try
                    {
                        PNEUFILTRO.trianguloSegundoSulco = Convert.ToDouble(dr["sulcomm2"]);
                    }
                    catch { }

                    try
                    {
                        PNEUFILTRO.trianguloTerceiroSulco = Convert.ToDouble(dr["sulcomm3"]);
                    }
                    catch { }

                    try
                    {
                        PNEUFILTRO.trianguloQuartoSulco = Convert.ToDouble(dr["sulcomm4"]);
                    }
                    catch { }

                    PNEUSFILTRO.Add(PNEUFILTRO);

                }

                // The tire list is attached after reading, so the single returned inspection holds
                // one tire per row read.
                AFERICAOFILTRO.pneus = PNEUSFILTRO;
                AFERICOESFILTRO.Add(AFERICAOFILTRO);
                RETORNO.afericoes = AFERICOESFILTRO;
            }
            return RETORNO;
        }


        /// <summary>
        /// Inclui a medida do pneu
        /// </summary>
        /// <param name="med"></param>
        /// <returns></returns>
        public IncluirMedidaVeiculo incluirMedidaVeiculo(MedidaPneu med)
        {
            StringBuilder SQL = new StringBuilder();
            IncluirMedidaVeiculo RETORNO = new IncluirMedidaVeiculo();
            RETORNO.sucesso = false;

            SQL.Append("SELECT ");
            SQL.Append("        * ");
            SQL.Append("        FROM fnc_integracaoprolog_afericao_incluirmedida( ");
            SQL.AppendFormat(" E'{0}', ", Escapar(med.numeroFogoPneu));
            // InvariantCulture keeps '.' as the decimal separator. For example, 7.5 is written 7.5
            // rather than 7,5 under a comma-decimal culture, which would split one SQL argument
            // into two.
            SQL.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0}, ", med.triangulo1PrimeiroSulco);
            SQL.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0},  ", med.triangulo1SegundoSulco);
            SQL.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0},  ", med.triangulo1TerceiroSulco);
            SQL.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, " {0},  ", med.triangulo1QuartoSulco);
            SQL.AppendFormat(" {0})  ", med.calibragem);

            // The rows are read only so the function call runs to completion; no column is copied
            // back into RETORNO.
            using (var dr = Generico.SelectByQueryString<Devart.Data.PostgreSql.PgSqlDataReader>(AvaConection, SQL.ToString()))
            {
                while (dr.Read())
                {
                }
            }

            return RETORNO;
        }
    }
}
