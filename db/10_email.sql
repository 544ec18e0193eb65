-- Anexos dos e-mails de documentos eletrônicos (XML e DACTE/DANFE em PDF)

-- Filtros da busca do documento e XML autorizado
ALTER TABLE conhecimento
    ADD COLUMN IF NOT EXISTS codigocfop integer,
    ADD COLUMN IF NOT EXISTS codigonatureza integer,
    ADD COLUMN IF NOT EXISTS codigousuario integer,
    ADD COLUMN IF NOT EXISTS xml text;

-- Notas fiscais de saída (NF-e)
CREATE TABLE notafiscalsaida (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    cnpjcpfcodigoemissor text,
    nomedestinatario text,
    codigocfop integer,
    codigonatureza integer,
    codigousuario integer,
    chaveacessonfe text,
    xml text,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Formulário (RPT) do documento eletrônico por unidade e tipo de documento (55 NF-e, 57 CT-e), relativo a DrateVio.CaminhoSistema
CREATE TABLE unidade_parametro (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    tipodocumento integer NOT NULL,
    nomeformulariodocumentoeletronico text,
    PRIMARY KEY (grupo, empresa, filial, unidade, tipodocumento)
);

-- E-mails enviados de documentos (identificador = chave de acesso) e os anexos gerados
CREATE TABLE logemailenviado (
    sequencia serial PRIMARY KEY,
    tipodocumento integer,
    identificadordocumento text,
    dtinc timestamp NOT NULL DEFAULT now()
);

CREATE TABLE logemailenviado_anexo (
    sequencia bigserial PRIMARY KEY,
    nomearquivo text NOT NULL,
    conteudoarquivo bytea NOT NULL
);
