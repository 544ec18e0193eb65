// Stand-in for Pamcard's WSTransacional (electronic freight payment, CIOT at ANTT, toll voucher, RNTRC, toll tags):
// one SOAP operation, execute(arg0: requestTO{context, fields[]{key,value}}), answering responseTO{fields[]}.
// It keeps its state (trips with the branch document they were registered with, instalments, routes, tags) in
// dratevio-pamcard-<port>.xml under the temporary folder and computes every answer from it and from the request.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DrateVio.Stubs.Servers
{
    [XmlType(Namespace = "")]
    public class fieldTO
    {
        public string key { get; set; }
        public string value { get; set; }
    }

    [XmlType(Namespace = "")]
    public class requestTO
    {
        public string context { get; set; }
        [XmlElement("fields")] public List<fieldTO> fields { get; set; }
    }

    [XmlType(Namespace = "")]
    public class responseTO
    {
        [XmlElement("fields")] public List<fieldTO> fields { get; set; }
    }

    public class ParcelaPamcard
    {
        public string Numero, Valor, Status = "1", DataPagamento;
    }

    public class ViagemPamcard
    {
        public string Chave, Unidade, Id, Ciot, Status = "ABERTO", Protocolo, Contratado, NomeContratado, Motorista, Placa, Frete, PedagioStatus, Motivo;
        public DateTime Cadastro;
        public List<ParcelaPamcard> Parcelas = new List<ParcelaPamcard>();
    }

    public class RotaPamcard
    {
        public string Id, Contratante, Nome, Origem, Destino, Distancia;
    }

    public class TagPamcard
    {
        public string Numero, Placa, Documento, Nome, Categoria;
    }

    public class EstadoPamcard
    {
        public List<ViagemPamcard> Viagens = new List<ViagemPamcard>();
        public List<RotaPamcard> Rotas = new List<RotaPamcard>();
        public List<TagPamcard> Tags = new List<TagPamcard>();
    }

    [WebService(Namespace = "http://webservice.pamcard.jee.pamcary.com.br/")]
    public class Pamcard : WebService
    {
        private const string Ns = "http://webservice.pamcard.jee.pamcary.com.br/";
        private static readonly object trava = new object();
        // Eixos por categoria de veículo (tabela do vale-pedágio) e tarifa por eixo em cada praça (uma a cada 120 km)
        private static readonly Dictionary<string, int> eixos = new Dictionary<string, int> { { "1", 2 }, { "2", 2 }, { "3", 3 }, { "4", 3 }, { "5", 4 }, { "6", 4 }, { "7", 5 }, { "8", 5 }, { "9", 6 } };
        private const decimal TarifaEixo = 6.40m;

        private Dictionary<string, string> f;
        private responseTO resposta;

        [WebMethod]
        [SoapDocumentMethod(Ns + "execute", RequestNamespace = Ns, ResponseNamespace = Ns)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public responseTO execute([XmlElement(Form = XmlSchemaForm.Unqualified)] requestTO arg0)
        {
            resposta = new responseTO { fields = new List<fieldTO>() };
            f = new Dictionary<string, string>();
            foreach (fieldTO campo in arg0.fields ?? new List<fieldTO>())
                f[campo.key] = campo.value;
            lock (trava)
            {
                string arquivo = Path.Combine(Path.GetTempPath(), "dratevio-pamcard-" + HttpContext.Current.Request.Url.Port + ".xml");
                XmlSerializer xs = new XmlSerializer(typeof(EstadoPamcard));
                EstadoPamcard estado = new EstadoPamcard();
                if (File.Exists(arquivo))
                    using (FileStream fs = File.OpenRead(arquivo))
                        estado = (EstadoPamcard)xs.Deserialize(fs);
                string erro = Executar(estado, arg0.context);
                if (erro != null)
                {
                    resposta.fields.Clear();
                    Campo("mensagem.codigo", erro.Substring(0, erro.IndexOf('|')));
                    Campo("mensagem.descricao", erro.Substring(erro.IndexOf('|') + 1));
                }
                using (FileStream fs = File.Create(arquivo))
                    xs.Serialize(fs, estado);
            }
            return resposta;
        }

        private string V(string pChave)
        {
            string valor;
            return f.TryGetValue(pChave, out valor) ? valor : null;
        }

        private void Campo(string pChave, string pValor)
        {
            if (pValor != null)
                resposta.fields.Add(new fieldTO { key = pChave, value = pValor });
        }

        /// <summary>Executa o contexto; devolve "codigo|descricao" numa recusa, null no sucesso</summary>
        private string Executar(EstadoPamcard e, string ctx)
        {
            string contratante = V("viagem.contratante.documento.numero");
            if (ctx != "FindTag" && contratante == null)
                return "9|Contratante não informado";
            string chave = contratante + "|" + V("viagem.id.cliente");
            ViagemPamcard viagem = e.Viagens.FirstOrDefault(x => x.Chave == chave && x.Unidade == (V("viagem.unidade.documento.numero") ?? ""));
            ParcelaPamcard parcela = viagem?.Parcelas.FirstOrDefault(x => x.Numero == V("viagem.parcela.numero.cliente"));
            string pedagio;
            switch (ctx)
            {
                case "InsertFreightContract":
                case "InsertTrip":
                    if (V("viagem.id.cliente") == null || V("viagem.contratado.documento.numero") == null)
                        return "9|Viagem ou contratado não informado";
                    if (e.Viagens.Any(x => x.Chave == chave))
                        return "5|Viagem já cadastrada para o cliente";
                    pedagio = null;
                    if (V("viagem.pedagio.forma") == "2" && (pedagio = Pedagio()) == null)
                        return "10|Rota ou categoria do veículo inválida para o vale-pedágio";
                    viagem = new ViagemPamcard { Chave = chave, Unidade = V("viagem.unidade.documento.numero") ?? "", Id = (86791548 + e.Viagens.Count).ToString(), Cadastro = DateTime.Now };
                    viagem.Ciot = (24000000000L + long.Parse(viagem.Id)).ToString("000000000000");
                    e.Viagens.Add(viagem);
                    Alterar(viagem);
                    Campo("viagem.id", viagem.Id);
                    Campo("viagem.antt.ciot.numero", viagem.Ciot);
                    Campo("viagem.pedagio.valor", pedagio);
                    return Ok("Viagem cadastrada com sucesso");
                case "Router":
                    pedagio = Pedagio();
                    if (pedagio == null)
                        return "10|Rota ou categoria do veículo inválida";
                    Campo("viagem.pedagio.valor", pedagio);
                    Campo("viagem.rota.id", e.Rotas.FirstOrDefault(x => x.Contratante == contratante && x.Nome == V("viagem.rota.nome"))?.Id);
                    return Ok("Valor do pedágio calculado");
                case "InsertRoute":
                    if (V("viagem.rota.origem.cidade.ibge") == null || V("viagem.rota.destino.cidade.ibge") == null)
                        return "9|Origem ou destino não informado";
                    RotaPamcard rota = e.Rotas.FirstOrDefault(x => x.Contratante == contratante && x.Nome == V("viagem.rota.nome"));
                    if (rota == null)
                        e.Rotas.Add(rota = new RotaPamcard { Id = (e.Rotas.Count + 1001).ToString(), Contratante = contratante, Nome = V("viagem.rota.nome") });
                    rota.Origem = V("viagem.rota.origem.cidade.ibge");
                    rota.Destino = V("viagem.rota.destino.cidade.ibge");
                    rota.Distancia = V("viagem.rota.distancia");
                    Campo("viagem.rota.id", rota.Id);
                    return Ok("Rota gravada");
                case "FindRNTRC":
                    // The RNTRC answer comes only from trips kept in the state file, where the
                    // real service looks the carrier up in the ANTT registry. The situation is
                    // always ATIVO, and the validity is five years after that carrier's first trip
                    // here.
                    ViagemPamcard transportador = e.Viagens.Where(x => x.Contratado == V("viagem.favorecido.documento.numero")).OrderBy(x => x.Cadastro).FirstOrDefault();
                    if (transportador == null)
                        return "6|Transportador não encontrado no RNTRC";
                    Campo("viagem.antt.nome", transportador.NomeContratado);
                    Campo("viagem.antt.rntrc.situacao", "ATIVO");
                    Campo("viagem.antt.rntrc.validade", transportador.Cadastro.AddYears(5).ToString("dd/MM/yyyy"));
                    Campo("viagem.antt.rntrc.tipo", transportador.Contratado.Length == 11 ? "TAC" : "ETC");
                    Campo("viagem.antt.rntrc.equiparado.tac", transportador.Contratado.Length == 11 ? "N" : (e.Viagens.Count(x => x.Contratado == transportador.Contratado) > 1 ? "N" : "S"));
                    return Ok("RNTRC consultado");
                case "InsertTag":
                    if (V("viagem.tag.numero") == null || V("viagem.veiculo.placa") == null || V("viagem.favorecido.documento.numero") == null)
                        return "9|Tag, placa ou favorecido não informado";
                    if (e.Tags.Any(x => x.Numero == V("viagem.tag.numero") && x.Placa != V("viagem.veiculo.placa")))
                        return "7|Tag já vinculada a outro veículo";
                    e.Tags.RemoveAll(x => x.Numero == V("viagem.tag.numero"));
                    e.Tags.Add(new TagPamcard { Numero = V("viagem.tag.numero"), Placa = V("viagem.veiculo.placa"), Documento = V("viagem.favorecido.documento.numero"), Nome = V("viagem.favorecido.nome"), Categoria = V("viagem.veiculo.categoria") });
                    return Ok("Adesão da tag realizada");
                case "FindTag":
                    TagPamcard tag = e.Tags.FirstOrDefault(x => V("viagem.tag.numero") != null ? x.Numero == V("viagem.tag.numero")
                        : V("viagem.veiculo.placa") != null ? x.Placa == V("viagem.veiculo.placa") : x.Documento == V("viagem.favorecido.documento.numero"));
                    if (tag == null)
                        return "8|Tag não encontrada";
                    Campo("viagem.favorecido.nome", tag.Nome);
                    Campo("viagem.favorecido.documento.numero", tag.Documento);
                    Campo("viagem.tag.numero", tag.Numero);
                    return Ok("Tag encontrada");
            }
            if (viagem == null)
                return "1|Viagem não existe";
            switch (ctx)
            {
                case "FindFreightContract":
                case "FindTrip":
                    Campo("viagem.id", viagem.Id);
                    Campo("viagem.antt.ciot.numero", viagem.Ciot);
                    Campo("viagem.status", viagem.Status);
                    Campo("viagem.antt.ciot.encerramento.protocolo", viagem.Protocolo);
                    return Ok("Viagem encontrada");
                case "FindParcelStatus":
                    if (parcela == null)
                        return "1|Parcela não encontrada";
                    Campo("viagem.antt.ciot.numero", viagem.Ciot);
                    Campo("viagem.parcela.status.id", parcela.Status);
                    Campo("viagem.parcela.data.pagamento", parcela.DataPagamento);
                    return Ok("Parcela encontrada");
                case "UpdateTollStatus":
                    if (V("viagem.pedagio.status") == null)
                        return "9|Situação do pedágio não informada";
                    viagem.PedagioStatus = V("viagem.pedagio.status");
                    return Ok("Situação do pedágio alterada");
            }
            if (viagem.Status != "ABERTO")
                return "3|Viagem " + viagem.Status.ToLower() + " não pode ser alterada";
            switch (ctx)
            {
                case "UpdateFreightContract":
                case "UpdateTrip":
                case "UpdateValuesFreightContract":
                    Alterar(viagem);
                    return Ok("Viagem alterada com sucesso");
                case "CloseFreightContract":
                    viagem.Status = "ENCERRADO";
                    viagem.Protocolo = DateTime.Now.ToString("yyyyMMdd") + viagem.Id;
                    return Ok("Viagem encerrada com sucesso");
                case "CancelTrip":
                    if (V("viagem.cancelamento.motivo") == null)
                        return "9|Motivo do cancelamento não informado";
                    viagem.Status = "CANCELADO";
                    viagem.Motivo = V("viagem.cancelamento.motivo");
                    return Ok("Viagem cancelada com sucesso");
            }
            if (parcela == null)
                return "1|Parcela não encontrada";
            switch (ctx)
            {
                case "UpdateParcelStatus":
                    if (parcela.Status == "3")
                        return "4|Parcela já paga";
                    if (!new[] { "1", "2", "4" }.Contains(V("viagem.parcela.status.id")))
                        return "9|Situação da parcela inválida";
                    parcela.Status = V("viagem.parcela.status.id");
                    return Ok("Situação da parcela alterada");
                case "PayParcel":
                    if (parcela.Status != "2")
                        return "4|Parcela " + (parcela.Status == "3" ? "já paga" : "não liberada para pagamento");
                    parcela.Status = "3";
                    parcela.DataPagamento = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss");
                    return Ok("Parcela paga com sucesso");
            }
            return "99|Contexto inválido: " + ctx;
        }

        private string Ok(string pDescricao)
        {
            Campo("mensagem.codigo", "0");
            Campo("mensagem.descricao", pDescricao);
            return null;
        }

        /// <summary>Grava na viagem as partes, o frete e as parcelas enviados</summary>
        private void Alterar(ViagemPamcard v)
        {
            v.Contratado = V("viagem.contratado.documento.numero") ?? v.Contratado;
            v.NomeContratado = V("viagem.contratado.nome") ?? v.NomeContratado;
            v.Motorista = V("viagem.motorista.documento.numero") ?? v.Motorista;
            v.Placa = V("viagem.veiculo.placa") ?? v.Placa;
            v.Frete = V("viagem.frete.valor") ?? v.Frete;
            for (int i = 1; V("viagem.parcela" + i + ".numero.cliente") != null; i++)
            {
                ParcelaPamcard p = v.Parcelas.FirstOrDefault(x => x.Numero == V("viagem.parcela" + i + ".numero.cliente"));
                if (p == null)
                    v.Parcelas.Add(p = new ParcelaPamcard { Numero = V("viagem.parcela" + i + ".numero.cliente") });
                p.Valor = V("viagem.parcela" + i + ".valor");
            }
        }

        /// <summary>Valor do vale-pedágio: praças da distância (uma a cada 120 km) x eixos da categoria x tarifa por eixo</summary>
        private string Pedagio()
        {
            decimal distancia;
            int eixosCategoria;
            if (!decimal.TryParse(V("viagem.rota.distancia"), NumberStyles.Number, CultureInfo.InvariantCulture, out distancia)
                || !eixos.TryGetValue(V("viagem.veiculo.categoria") ?? "", out eixosCategoria))
                return null;
            // A flat 6.40 per axle for every 120 km, rounded up. For example, 250 km in category 5
            // gives 3 × 4 × 6.40 = 76.80. The real vale-pedágio value comes from the tariffs of
            // the toll plazas on the route.
            return (Math.Ceiling(distancia / 120) * eixosCategoria * TarifaEixo).ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
