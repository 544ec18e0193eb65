-- NFS-e pela integradora Migrate (InvoiCy): unidades, séries, notas fiscais de serviço, arquivos trocados e configuração

-- Unidades (estabelecimentos) da filial: o prestador da NFS-e
ALTER TABLE unidade
    ADD COLUMN cnpj text,
    ADD COLUMN razaosocial text,
    ADD COLUMN inscricaomunicipal text,
    ADD COLUMN codigomunicipio text;    -- código IBGE

-- Séries de documentos
CREATE TABLE serie (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    serie integer NOT NULL,
    sigla text,
    PRIMARY KEY (grupo, empresa, serie)
);

-- Notas fiscais de serviço (RPS) e a situação da NFS-e:
-- situacaonfse 1 aguardando processamento, 2 erro, 3 autorizada, 4 cancelada, 5 não enviada
CREATE TABLE notafiscalservico (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    dtemissao timestamp NOT NULL DEFAULT now(),
    tomador text,                       -- cadastro.codigo (CPF/CNPJ)
    valorservico numeric(15,2),
    aliquotaiss numeric(5,2),
    itemlistaservico text,
    discriminacao text,
    codigomunicipio text,               -- município da prestação
    emissaoeletronica integer NOT NULL DEFAULT 1,
    situacaonfse integer NOT NULL DEFAULT 5,
    ambienteemissaonfse integer NOT NULL DEFAULT 2,
    numerorps text,
    numeronfse text,
    codigoverificacao text,
    protocoloenvio text,
    protocolo text,
    dtautorizacao timestamp,
    codsituacao text,
    descsituacao text,
    cancelado boolean NOT NULL DEFAULT false,
    motivocancelamento text,
    usuariocancelamento integer,
    dtcancelamento timestamp,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero)
);

-- Arquivos enviados à integradora e seus retornos; tipoarquivo 1 solicitação, 2 cancelamento, 3 reimpressão
CREATE TABLE notafiscalservico_arquivonfse (
    codigo serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    tipoarquivo integer NOT NULL,
    envio text,
    dtenvio timestamp NOT NULL DEFAULT now(),
    retorno text,
    dtretorno timestamp
);

-- PDF da NFS-e (DANFSe) por nota; tipo 1 exportada, 10 gerada
CREATE TABLE notafiscalservico_arquivobinario (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciadornumero integer NOT NULL,
    serie integer NOT NULL,
    numero integer NOT NULL,
    tipo integer NOT NULL,
    dados bytea,
    dtinclusao timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciadornumero, serie, numero, tipo)
);

-- Configuração da integradora por unidade; integradora 1 Jinfonet, 2 Migrate; ambiente 1 produção, 2 homologação
CREATE TABLE configuracao_nfse (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    integradora integer NOT NULL,
    chaveparceiro text,
    chavecomunicacao text,
    cnpjemissor text,
    ambiente integer NOT NULL DEFAULT 2,
    urlproducao text,
    urlhomologacao text,
    diretorio text NOT NULL,            -- pasta base dos arquivos (SolicitacaoEmissao, DANFSe, ...)
    diferenciadornumeropadrao integer NOT NULL DEFAULT 0,
    PRIMARY KEY (grupo, empresa, filial, unidade, integradora)
);
