-- Jornada do motorista: motoristas com senha do aplicativo, ocorrências e eventos de jornada sincronizados, nomes dos botões
CREATE TABLE motorista (
    codigo text PRIMARY KEY REFERENCES cadastro,  -- CPF
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    senha text NOT NULL
);

CREATE TABLE jornada_ocorrencia (
    codigo serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    veiculo text,
    motorista text NOT NULL REFERENCES motorista,
    dtocorrencia timestamp NOT NULL,
    ocorrencia integer NOT NULL,
    latitude numeric,
    longitude numeric,
    FOREIGN KEY (grupo, empresa, ocorrencia) REFERENCES ocorrencia,
    UNIQUE (motorista, dtocorrencia, ocorrencia)
);

-- Eventos de jornada (início, pausas, fim...) vindos do banco offline do dispositivo; dtinicio é o instante (com fuso)
CREATE TABLE jornada (
    codigo serial PRIMARY KEY,
    motorista text NOT NULL REFERENCES motorista,
    tipojornada integer NOT NULL,
    dtinicio timestamptz NOT NULL,
    fusohorario integer NOT NULL,
    veiculo text,
    latitude numeric,
    longitude numeric,
    UNIQUE (motorista, tipojornada, dtinicio)
);

CREATE TABLE jornada_botao (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    tipojornada integer NOT NULL,
    descricao text NOT NULL,
    PRIMARY KEY (grupo, empresa, tipojornada)
);
