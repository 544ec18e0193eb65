-- Pagamento eletrônico de frete (PEF) pela administradora Pamcard

-- Configuração da Pamcard por empresa (versao escolhe o mapeamento de situações)
CREATE TABLE pef_configuracao (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    url text NOT NULL,
    certificado text,                   -- arquivo .pfx do certificado do cliente
    senhacertificado text,
    versao integer NOT NULL DEFAULT 1,
    cnpjcontratante text NOT NULL,
    pastaxml text,                      -- pasta dos XMLs trocados
    PRIMARY KEY (grupo, empresa)
);

-- Situação da administradora -> situação interna, por versão; tipo V = viagem/contrato, P = parcela
CREATE TABLE pef_situacao (
    administradora integer NOT NULL,
    versao integer NOT NULL,
    tipo char(1) NOT NULL,
    situacaoadministradora text NOT NULL,
    situacaointerna integer NOT NULL,
    PRIMARY KEY (administradora, versao, tipo, situacaoadministradora)
);
INSERT INTO pef_situacao VALUES
    (1, 1, 'V', 'ABERTO', 2), (1, 1, 'V', 'ENCERRADO', 3), (1, 1, 'V', 'CANCELADO', 4),
    (1, 1, 'P', '1', 1), (1, 1, 'P', '2', 2), (1, 1, 'P', '3', 5), (1, 1, 'P', '4', 4),
    (1, 2, 'V', '1', 2), (1, 2, 'V', '2', 3), (1, 2, 'V', '3', 4),
    (1, 2, 'P', '1', 1), (1, 2, 'P', '2', 2), (1, 2, 'P', '3', 5), (1, 2, 'P', '4', 4);

-- Trajetos (rotas) da empresa
CREATE TABLE trajeto (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    descricao text NOT NULL,
    ibgeorigem integer NOT NULL,
    ibgedestino integer NOT NULL,
    distancia numeric(10,2) NOT NULL,   -- km
    PRIMARY KEY (grupo, empresa, codigo)
);

-- Contrato de frete (PEF)
CREATE TABLE pagamentoeletronicofrete (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    sequencia bigint NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    contratado text NOT NULL REFERENCES cadastro,
    rntrc text,
    motorista text REFERENCES cadastro,
    placa text,
    categoriaveiculo text,
    trajeto integer,
    valorfrete numeric(15,2) NOT NULL DEFAULT 0,
    formapagamentovalepedagio integer NOT NULL DEFAULT 1,
    valorpedagio numeric(15,2),
    agregado boolean NOT NULL DEFAULT false,
    situacaointerno integer NOT NULL DEFAULT 1,
    situacaoadministradora text,
    numerociot text,
    idviagemadministradora text,
    motivocancelamento text,
    dtinc timestamp NOT NULL DEFAULT now(),
    dtalt timestamp,
    dtencerramento timestamp,
    PRIMARY KEY (grupo, empresa, sequencia)
);

-- Documentos (conhecimentos) do contrato
CREATE TABLE pagamentoeletronicofrete_documento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    sequenciapef bigint NOT NULL,
    numero text NOT NULL,
    PRIMARY KEY (grupo, empresa, sequenciapef, numero),
    FOREIGN KEY (grupo, empresa, sequenciapef) REFERENCES pagamentoeletronicofrete
);

-- XMLs trocados com a administradora; ativo = último arquivo do tipo de processamento
CREATE TABLE pagamentoeletronicofrete_arquivo (
    codigo serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    sequenciapef bigint NOT NULL,
    administradora integer NOT NULL,
    tipoprocessamento integer NOT NULL,
    arquivoenvio text,
    arquivoretorno text,
    ativo boolean NOT NULL,
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Contas a pagar (db/11_gnre.sql): as parcelas de um PEF têm sequenciapef
ALTER TABLE contaapagar
    ADD COLUMN sequenciapef bigint,
    ADD COLUMN situacaopef integer,
    ADD COLUMN situacaoadministradora text,
    ADD COLUMN dtpagamentopef timestamp,
    ADD COLUMN marcadopef boolean NOT NULL DEFAULT false;  -- marcada para pagamento pela administradora
