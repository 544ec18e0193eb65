-- Coleta e entrega: conhecimentos (CT-e) e suas notas fiscais, manifestos, ocorrências enviadas pelo
-- dispositivo, arquivos binários, saídas e chegadas de veículos, parâmetros do AvaMobile
CREATE TABLE conhecimento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero bigint NOT NULL,
    dtemissao timestamp,
    remetente text REFERENCES cadastro,
    destinatario text REFERENCES cadastro,
    chaveacessocte text,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

CREATE TABLE conhecimento_notafiscal (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero bigint NOT NULL,
    cnpjcpfcodigoemissor text NOT NULL,
    numeronotafiscal integer NOT NULL,
    serienotafiscal text NOT NULL,
    dtemissao timestamp,
    chaveacesso text,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, cnpjcpfcodigoemissor, numeronotafiscal, serienotafiscal),
    FOREIGN KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero) REFERENCES conhecimento
);

-- Manifesto do motorista; aberto enquanto dtencerramento for nulo
CREATE TABLE manifesto (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero bigint NOT NULL,
    motorista text NOT NULL REFERENCES cadastro,
    veiculo text,
    dtemissao timestamp NOT NULL DEFAULT now(),
    dtencerramento timestamp,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

CREATE TABLE manifesto_documento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero bigint NOT NULL,
    filialdocumento integer NOT NULL,
    unidadedocumento integer NOT NULL,
    diferenciadornumerodocumento integer NOT NULL,
    seriedocumento integer NOT NULL,
    numerosequenciadocumento bigint NOT NULL,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerosequenciadocumento),
    FOREIGN KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero) REFERENCES manifesto,
    FOREIGN KEY (grupo, empresa, filialdocumento, unidadedocumento, diferenciadornumerodocumento, seriedocumento, numerosequenciadocumento) REFERENCES conhecimento
);

-- Ocorrências de coleta/entrega enviadas pelo dispositivo
CREATE TABLE conhecimento_ocorrencia (
    id serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero bigint NOT NULL,
    ocorrencia integer NOT NULL,
    tipodocumento integer,
    notafiscal integer,
    cnpjcpfcodigoemissor text,
    dtemissaonotafiscal date,
    chaveacesso text,
    veiculo text,
    motorista text,
    dtocorrencia timestamp NOT NULL,
    latitude numeric,
    longitude numeric,
    entregue boolean NOT NULL,
    observacao text,
    altura double precision,
    largura double precision,
    comprimento double precision,
    quantidade integer,
    possuiimagem boolean NOT NULL,
    dtinc timestamp NOT NULL DEFAULT now(),
    FOREIGN KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero) REFERENCES conhecimento,
    FOREIGN KEY (grupo, empresa, ocorrencia) REFERENCES ocorrencia
);

-- Arquivos enviados pelo dispositivo (integrarArquivo) e demais arquivos binários
CREATE TABLE arquivobinario (
    id serial PRIMARY KEY,
    tipodocumento integer,
    grupo integer,
    empresa integer,
    filial integer,
    unidade integer,
    diferenciadornumero integer,
    serie integer,
    numerosequencia bigint,
    numerosequenciaitem integer,
    numerosequenciaitemitem integer,
    cnpjcpfcodigo text,
    dtemissao date,
    filialdigitado integer,
    unidadedigitado integer,
    tipoarquivobinario integer,
    nomearquivo text,
    extensao text,
    conteudo bytea NOT NULL,
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Saídas (1) e chegadas (2) de veículos informadas pelo motorista
CREATE TABLE veiculo_saidachegada (
    id serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    veiculo text NOT NULL,
    motorista text NOT NULL REFERENCES cadastro,
    odometro integer NOT NULL,
    saidachegada integer NOT NULL CHECK (saidachegada IN (1, 2)),
    dtmovimento timestamp NOT NULL DEFAULT now(),
    FOREIGN KEY (grupo, empresa, veiculo) REFERENCES veiculo
);

-- Parâmetros do AvaMobile por grupo/empresa; motorista '' vale para todos, o do motorista prevalece
CREATE TABLE avamobile_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    parametro text NOT NULL,
    motorista text NOT NULL DEFAULT '',
    valor text,
    PRIMARY KEY (grupo, empresa, parametro, motorista)
);
