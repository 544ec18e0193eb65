/*
 * Result shapes for the chat client: a success flag with message, lists of messages and groups,
 * and a record of a message viewed on a device.
 */
using System;
using System.Collections.Generic;

namespace DrateVio.Virtual.Types.AvaChat
{
    /// <summary>
    /// Also the base of the mobile RetornoCodigo and RetornoOrdens results.
    /// </summary>
    public class RetornoPadrao
    {
        public bool sucesso { get; set; }
        public string mensagem { get; set; }
    }

    public class Mensagem
    {
        public int codigo { get; set; }
        public int grupoMensagem { get; set; }
        public string mensagem { get; set; }
        public string data { get; set; }
    }

    /// <summary>
    /// Adds the messages found to the inherited sucesso and mensagem.
    /// </summary>
    public class RetornoBuscaMensagem : RetornoPadrao
    {
        public List<Mensagem> mensagens { get; set; }
    }

    public class Grupo
    {
        public int codigo { get; set; }
        public string descricao { get; set; }
    }

    public class RetornoBuscaGrupo : RetornoPadrao
    {
        public List<Grupo> grupos { get; set; }
    }

    /// <summary>
    /// Mensagem visualizada no dispositivo
    /// </summary>
    public class Visualizada
    {
        public int codigo { get; set; }
        public string cpf { get; set; }
        public string dataVisualizacao { get; set; }
    }
}
