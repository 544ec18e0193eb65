/*
 * Loads one integrator's NFS-e settings for a group, company, branch and unit from
 * configuracao_nfse into read-only properties, and creates the exchange folders while doing so.
 * GeraHashMD5 then signs a document with the stored communication key. Carregar must run first:
 * until then the key is null, and because C# concatenates null as empty, the hash would cover the
 * document alone. Serialize and DeSerialize are static XmlSerializer helpers that ignore the
 * loaded state.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Devart.Data.PostgreSql;
using DrateVio.Virtual.OpenAccess;

namespace DrateVio.Virtual.Services.NFSe
{
    /// <summary>
    /// Configuração da integradora de NFS-e por grupo, empresa, filial e unidade (tabela configuracao_nfse)
    /// </summary>
    public class Configuracao
    {
        private readonly AvaConnection conexao;
        /// <summary>
        /// Kept private; its only use is as the secret prefix hashed in GeraHashMD5.
        /// </summary>
        private string chaveComunicacao;

        public Configuracao(AvaConnection pConexao)
        {
            conexao = pConexao;
        }

        public int Grupo { get; private set; }
        public int Empresa { get; private set; }
        public int Filial { get; private set; }
        public int Unidade { get; private set; }
        public int DiferenciadorNumeroPadrao { get; private set; }
        /// <summary>
        /// The only property with a public setter, so a caller can switch the environment after
        /// loading without rereading the row.
        /// </summary>
        public Types.Enums.Ambiente AmbienteEmissao { get; set; }
        public string UrlProducaoMigrate { get; private set; }
        public string UrlHomologacaoMigrate { get; private set; }
        public string CNPJ_Emissor { get; private set; }
        public string ChaveParceiro_PK { get; private set; }
        public DiretoriosNFSe DiretorioExportacao { get; private set; }

        /// <summary>
        /// Carrega a configuração da integradora; lança exceção quando não há
        /// </summary>
        public void Carregar(int pGrupo, int pEmpresa, int pFilial, int pUnidade, Types.NFSe.Enums.Integradora pIntegradora)
        {
            // The five keys bind to @p0 through @p4, with the integrator enum passed as its int
            // value; only the first row read is used.
            PgSqlDataReader dr = DAL.Generico.SelectByQueryString<PgSqlDataReader>(conexao,
                "SELECT * FROM configuracao_nfse WHERE grupo = @p0 AND empresa = @p1 AND filial = @p2 AND unidade = @p3 AND integradora = @p4",
                pGrupo, pEmpresa, pFilial, pUnidade, (int)pIntegradora);
            // A missing row throws before any property is touched, so an instance reused after a
            // failed load keeps its earlier values.
            if (!dr.Read())
                throw new InvalidOperationException("Configuração da integradora de NFS-e não encontrada.");
            // The key fields come from the arguments, not the row.
            Grupo = pGrupo;
            Empresa = pEmpresa;
            Filial = pFilial;
            Unidade = pUnidade;
            // A NULL column makes Convert.ToInt32 throw, leaving the object partly updated,
            // whereas the Convert.ToString calls below turn NULL into an empty string.
            DiferenciadorNumeroPadrao = Convert.ToInt32(dr["diferenciadornumeropadrao"]);
            // The stored integer is cast straight to the enum; a number with no matching member
            // still yields a value, just an unnamed one.
            AmbienteEmissao = (Types.Enums.Ambiente)Convert.ToInt32(dr["ambiente"]);
            UrlProducaoMigrate = Convert.ToString(dr["urlproducao"]);
            UrlHomologacaoMigrate = Convert.ToString(dr["urlhomologacao"]);
            CNPJ_Emissor = Convert.ToString(dr["cnpjemissor"]);
            ChaveParceiro_PK = Convert.ToString(dr["chaveparceiro"]);
            chaveComunicacao = Convert.ToString(dr["chavecomunicacao"]);
            // Building DiretoriosNFSe creates folders on disk, so loading needs write access under
            // the configured path.
            DiretorioExportacao = new DiretoriosNFSe(Convert.ToString(dr["diretorio"]));
        }

        /// <summary>
        /// MD5 (hexadecimal minúsculo) da chave de comunicação seguida do documento, em UTF-8
        /// </summary>
        public string GeraHashMD5(string pDocumento)
        {
            // The UTF-8 bytes of key plus document are hashed, e.g. key "abc" and document "x"
            // hash "abcx"; BitConverter gives dash-separated pairs like "A1-0F-…", which become 32
            // lowercase hex characters once the dashes go.
            using (MD5 md5 = MD5.Create())
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(chaveComunicacao + pDocumento))).Replace("-", "").ToLower();
        }

        public static string Serialize(object pObjeto)
        {
            using (StringWriter escritor = new StringWriter())
            {
                // The serializer is built from the runtime type, so a derived object is written
                // with its own root element rather than that of the declared type.
                new XmlSerializer(pObjeto.GetType()).Serialize(escritor, pObjeto);
                return escritor.ToString();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException when the XML's root or shape does not match T.
        /// </summary>
        public static T DeSerialize<T>(string pXml)
        {
            using (StringReader leitor = new StringReader(pXml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }

    /// <summary>
    /// Pastas dos arquivos trocados com a integradora, sob a pasta da configuração (criadas ao carregar)
    /// </summary>
    public class DiretoriosNFSe
    {
        public DiretoriosNFSe(string pBase)
        {
            // Directory.CreateDirectory also succeeds on an existing folder and returns its info,
            // so reloading works and each property holds an absolute path even when the base is
            // relative.
            Func<string, string> pasta = nome => Directory.CreateDirectory(Path.Combine(pBase, nome)).FullName;
            SolicitacaoConsulta = pasta("SolicitacaoConsulta");
            RetornoConsulta = pasta("RetornoConsulta");
            DANFSe = pasta("DANFSe");
            SolicitacaoEmissao = pasta("SolicitacaoEmissao");
            RetornoEnvio = pasta("RetornoEnvio");
            SolicitacaoCancelamento = pasta("SolicitacaoCancelamento");
            RetornoCancelamento = pasta("RetornoCancelamento");
        }

        public string SolicitacaoConsulta { get; private set; }
        public string RetornoConsulta { get; private set; }
        public string DANFSe { get; private set; }
        public string SolicitacaoEmissao { get; private set; }
        public string RetornoEnvio { get; private set; }
        public string SolicitacaoCancelamento { get; private set; }
        public string RetornoCancelamento { get; private set; }
    }
}
