-- GNRE: guias de ICMS de outra UF dos conhecimentos (SEFAZ-RJ e portal GNRE)

-- Dados do cadastro usados na emissão da guia
ALTER TABLE cadastro
    ADD COLUMN IF NOT EXISTS nomefantasia text,
    ADD COLUMN IF NOT EXISTS email text,
    ADD COLUMN IF NOT EXISTS endereco text,
    ADD COLUMN IF NOT EXISTS complemento text,
    ADD COLUMN IF NOT EXISTS cidade text,
    ADD COLUMN IF NOT EXISTS uf text,
    ADD COLUMN IF NOT EXISTS cep integer,
    ADD COLUMN IF NOT EXISTS inscricaoestadual text;

-- ICMS devido à UF de coleta e NCM predominante da carga
ALTER TABLE conhecimento
    ADD COLUMN IF NOT EXISTS valoricmsoutrauf numeric(15,2),
    ADD COLUMN IF NOT EXISTS ufcoleta text,
    ADD COLUMN IF NOT EXISTS paiscoleta text,
    ADD COLUMN IF NOT EXISTS ncm text;

-- 1 = NF-e
ALTER TABLE conhecimento_notafiscal ADD COLUMN IF NOT EXISTS emissaoeletronica integer NOT NULL DEFAULT 1;

CREATE TABLE cidade_ibge (
    pais text NOT NULL,
    uf text NOT NULL,
    nome text NOT NULL,
    codigoibge integer NOT NULL,
    PRIMARY KEY (pais, uf, nome)
);

-- Configuração dos serviços por empresa: certificado digital (número de série) e proxy
CREATE TABLE configuracao_servico (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    serialcertificadodigital text,
    proxy text,
    PRIMARY KEY (grupo, empresa)
);

-- Lote de documentos eletrônicos; situação 2 = aguardando resposta, 3 = processado, 4 = impresso, 5 = erro
CREATE TABLE documentoeletronico_lote (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    situacao integer NOT NULL DEFAULT 1,
    codigostatusenvio integer,
    descricaostatusenvio text,
    dtenvio timestamp,
    codigostatusresposta integer,
    descricaostatusresposta text,
    dtresposta timestamp,
    numeroreciboentrega bigint,
    usuario bigint NOT NULL DEFAULT 0,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote)
);

CREATE TABLE documentoeletronico_lote_documento (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    sequencia serial,
    filialdocumento integer,
    unidadedocumento integer,
    diferenciadornumerodocumento integer,
    seriedocumento integer,
    numerosequenciadocumento bigint,
    cnpjcpfcodigoemissordocumento text,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote, sequencia),
    FOREIGN KEY (grupo, empresa, uf, tipodocumento, numerolote) REFERENCES documentoeletronico_lote
);

-- Parâmetros de GNRE por UF (credor, produto, natureza) e por empresa (histórico, conta, vencimento: 1 = dias corridos, 2 = dia do mês seguinte)
CREATE TABLE gnre_parametrizacao (
    id serial PRIMARY KEY,
    uf text NOT NULL,
    pais text NOT NULL DEFAULT 'BRA',
    cnpjcpfcodigocredor text,
    codigoprodutopadrao text,
    codigonaturezasefaz text,
    codigoqualificacaonatureza text
);

CREATE TABLE gnre_parametrizacao_grupo_empresa (
    idparametrizacao integer NOT NULL REFERENCES gnre_parametrizacao,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    codigohistorico integer,
    reduzido integer,
    idtipovencimentognre integer NOT NULL DEFAULT 1,
    valortipovencimentognre integer,
    PRIMARY KEY (idparametrizacao, grupo, empresa, filial, unidade)
);

CREATE TABLE gnre_parametrizacao_ncm (
    idparametrizacao integer NOT NULL REFERENCES gnre_parametrizacao,
    ncm text NOT NULL,
    codigoprodutosefaz text,
    PRIMARY KEY (idparametrizacao, ncm)
);

-- Transmissões, guias e erros; situação da transmissão 1 = enviada, 2 = erro, 3 = processada, 5 = em processamento
CREATE TABLE gnre_transmissao (
    id bigserial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer,
    unidade integer,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint,
    situacao integer NOT NULL,
    codigoretorno bigint,
    mensagemretorno text,
    idsessao text,
    dttransmissao timestamp,
    usuario bigint,
    dtinc timestamp NOT NULL DEFAULT now()
);

CREATE TABLE gnre_transmissao_guia (
    id bigserial PRIMARY KEY,
    idtransmissao bigint NOT NULL REFERENCES gnre_transmissao,
    codigobarras text,
    dtpagamento timestamp,
    mensagem text,
    nossonumerosefaz text,
    numerocontrole integer,
    valormora numeric(15,2),
    valormulta numeric(15,2),
    valorprincipal numeric(15,2),
    valortotal numeric(15,2),
    usuario bigint,
    dtinc timestamp NOT NULL DEFAULT now()
);

CREATE TABLE gnre_transmissao_retorno (
    id bigserial PRIMARY KEY,
    idtransmissao bigint NOT NULL REFERENCES gnre_transmissao,
    codigomensagem bigint,
    descricaomensagem text,
    dtretorno timestamp,
    usuario bigint,
    dtinc timestamp NOT NULL DEFAULT now()
);

-- Contas a pagar (o título de cada guia de GNRE paga ao credor da UF; as parcelas de um PEF, com db/14_pef.sql)
CREATE TABLE contaapagar (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    sequencia serial,
    credor text,
    codigohistorico integer,
    reduzido integer,
    dtvencimento date,
    valor numeric(15,2) NOT NULL,
    codigobarras text,
    idgnretransmissaoguia bigint UNIQUE REFERENCES gnre_transmissao_guia,
    usuario bigint,
    dtinc timestamp NOT NULL DEFAULT now(),
    PRIMARY KEY (grupo, empresa, filial, unidade, sequencia)
);

-- Gera o título a pagar de cada guia com código de barras da transmissão, ao credor e com a conta da UF de coleta do conhecimento do lote
CREATE FUNCTION fnc_dratevioi_gnre_gerafinanceiro(pidtransmissao bigint, pusuario bigint, pgrupo integer, pempresa integer, pfilial integer, punidade integer)
RETURNS TABLE (erro boolean, mensagem text) AS $$
DECLARE
    p record;
    n integer;
BEGIN
    SELECT gp.cnpjcpfcodigocredor, ge.codigohistorico, ge.reduzido INTO p
      FROM gnre_transmissao t
      JOIN documentoeletronico_lote_documento d ON (d.grupo, d.empresa, d.uf, d.tipodocumento, d.numerolote) = (t.grupo, t.empresa, t.uf, t.tipodocumento, t.numerolote)
      JOIN conhecimento c ON (c.grupo, c.empresa, c.filial, c.unidade, c.diferenciadornumero, c.serie, c.numero)
                           = (d.grupo, d.empresa, d.filialdocumento, d.unidadedocumento, d.diferenciadornumerodocumento, d.seriedocumento, d.numerosequenciadocumento)
      JOIN gnre_parametrizacao gp ON gp.uf = c.ufcoleta AND gp.pais = COALESCE(c.paiscoleta, 'BRA')
      JOIN gnre_parametrizacao_grupo_empresa ge ON (ge.idparametrizacao, ge.grupo, ge.empresa, ge.filial, ge.unidade) = (gp.id, pgrupo, pempresa, pfilial, punidade)
     WHERE t.id = pidtransmissao;
    IF p IS NULL OR p.codigohistorico IS NULL OR p.reduzido IS NULL THEN
        RETURN QUERY SELECT true, 'Parâmetros de GNRE não encontrados para a transmissão ' || pidtransmissao || '.';
        RETURN;
    END IF;
    INSERT INTO contaapagar (grupo, empresa, filial, unidade, credor, codigohistorico, reduzido, dtvencimento, valor, codigobarras, idgnretransmissaoguia, usuario)
    SELECT pgrupo, pempresa, pfilial, punidade, p.cnpjcpfcodigocredor, p.codigohistorico, p.reduzido, g.dtpagamento, g.valortotal, g.codigobarras, g.id, pusuario
      FROM gnre_transmissao_guia g
     WHERE g.idtransmissao = pidtransmissao AND COALESCE(trim(g.codigobarras), '') <> '' AND g.valortotal > 0
       AND NOT EXISTS (SELECT 1 FROM contaapagar a WHERE a.idgnretransmissaoguia = g.id);
    GET DIAGNOSTICS n = ROW_COUNT;
    RETURN QUERY SELECT false, n || ' título(s) a pagar gerado(s).';
END;
$$ LANGUAGE plpgsql;
