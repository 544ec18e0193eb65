// Stand-in for the push-notification service (Firebase Cloud Messaging, legacy HTTP "send"): takes the JSON
// {"to": registration id, "notification": {"title", "body"}}, keeps each notification in a file under the temp folder
// and answers as FCM does; Recebidas(to) gives back the notifications kept for a registration id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Web.Services;

namespace DrateVio.Stubs.Servers
{
    [WebService(Namespace = "http://dratevio.example/stubs/fcm")]
    public class Fcm : WebService
    {
        private static readonly string Arquivo = Path.Combine(Path.GetTempPath(), "dratevio-fcm-notificacoes.txt");
        private static readonly object Trava = new object();

        /// <summary>POST /stubs/Fcm.asmx/send com o corpo JSON do FCM; responde em JSON</summary>
        [WebMethod]
        public void send()
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            Context.Request.InputStream.Position = 0; // o host já leu o corpo JSON
            string corpo = new StreamReader(Context.Request.InputStream).ReadToEnd();
            Dictionary<string, object> pedido = null;
            try { pedido = json.Deserialize<Dictionary<string, object>>(corpo); } catch (ArgumentException) { }
            object para = null, notificacao = null;
            Dictionary<string, object> resposta;
            if (pedido == null || !pedido.TryGetValue("to", out para) || string.IsNullOrEmpty(para as string) || !pedido.TryGetValue("notification", out notificacao))
                resposta = new Dictionary<string, object> { { "success", 0 }, { "failure", 1 }, { "results", new[] { new { error = "MissingRegistration" } } } };
            else
            {
                string id;
                lock (Trava)
                {
                    id = "0:" + DateTime.Now.Ticks + "%" + Math.Abs(corpo.GetHashCode()).ToString("x");
                    File.AppendAllText(Arquivo, json.Serialize(new { id, to = para, notification = notificacao, recebida = DateTime.Now.ToString("s") }) + "\n");
                }
                resposta = new Dictionary<string, object> { { "success", 1 }, { "failure", 0 }, { "results", new[] { new { message_id = id } } } };
            }
            Context.Response.ContentType = "application/json";
            Context.Response.Write(json.Serialize(resposta));
            Context.Response.Flush();
            Context.Response.SuppressContent = true; // sem o envelope {"d":...} que o host acrescentaria
        }

        /// <summary>As notificações recebidas para o id de registro, uma por linha (JSON)</summary>
        [WebMethod]
        public string Recebidas(string to)
        {
            lock (Trava)
            {
                if (!File.Exists(Arquivo))
                    return "";
                string marca = "\"to\":" + new JavaScriptSerializer().Serialize(to) + ",";
                return string.Join("\n", File.ReadAllLines(Arquivo).Where(l => l.Contains(marca)));
            }
        }
    }
}
