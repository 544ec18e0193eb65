-- Mensagens do AvaChat
CREATE TABLE avamobile_grupomensagem (
    codigo serial PRIMARY KEY,
    descricao text NOT NULL
);

CREATE TABLE avamobile_grupomensagem_motorista (
    grupomensagem integer NOT NULL REFERENCES avamobile_grupomensagem,
    motorista text NOT NULL REFERENCES cadastro,
    PRIMARY KEY (grupomensagem, motorista)
);

CREATE TABLE avamobile_mensagem (
    codigo serial PRIMARY KEY,
    grupomensagem integer NOT NULL REFERENCES avamobile_grupomensagem,
    motorista text NOT NULL REFERENCES cadastro,
    mensagem text NOT NULL,
    dtmensagem timestamp NOT NULL DEFAULT now(),
    dtenvio timestamp,
    dtvisualizacao timestamp
);
