-- Serviços de documento eletrônico: estados, unidades, endereços dos serviços por estado e log do sistema
CREATE TABLE estado (
    pais text NOT NULL,
    uf text NOT NULL,
    codigoibge integer NOT NULL,        -- cUF dos documentos eletrônicos
    PRIMARY KEY (pais, uf)
);
INSERT INTO estado (pais, uf, codigoibge)
SELECT 'BRA', uf, codigo FROM (VALUES ('RO', 11), ('AC', 12), ('AM', 13), ('RR', 14), ('PA', 15), ('AP', 16), ('TO', 17),
    ('MA', 21), ('PI', 22), ('CE', 23), ('RN', 24), ('PB', 25), ('PE', 26), ('AL', 27), ('SE', 28), ('BA', 29),
    ('MG', 31), ('ES', 32), ('RJ', 33), ('SP', 35), ('PR', 41), ('SC', 42), ('RS', 43),
    ('MS', 50), ('MT', 51), ('GO', 52), ('DF', 53)) e(uf, codigo);

CREATE TABLE unidade (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    uf text,
    ambientedocumentoeletronico integer NOT NULL DEFAULT 2,  -- 1 produção, 2 homologação
    PRIMARY KEY (grupo, empresa, filial, unidade)
);

-- Endereços dos serviços por país, estado (ou serviço de contingência, como 'SVC-RS'), tipo de documento
-- (55 NF-e, 57 CT-e, 168 EFD-Reinf) e tipo de serviço (3 consulta de status; EFD-Reinf: 63 recepção de lote, 78 consulta)
CREATE TABLE estado_parametrodocumentoeletronico (
    pais text NOT NULL,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    tiposervico integer NOT NULL,
    urlwebservicedocumentoeletronicoproducao text,
    urlwebservicedocumentoeletronicohomologacao text,
    PRIMARY KEY (pais, uf, tipodocumento, tiposervico)
);
-- Status de NF-e e CT-e: o serviço substituto em 127.0.0.1:8080/stubs/, que confere o estado (cUF) e o ambiente (tpAmb) do endereço
INSERT INTO estado_parametrodocumentoeletronico
SELECT 'BRA', a.uf, t.tipo, 3,
    format('http://127.0.0.1:8080/stubs/%s.asmx?cUF=%s&tpAmb=1', t.servico, a.cuf),
    format('http://127.0.0.1:8080/stubs/%s.asmx?cUF=%s&tpAmb=2', t.servico, a.cuf)
FROM (SELECT uf, codigoibge::text AS cuf FROM estado UNION ALL VALUES ('SVC-AN', ''), ('SVC-RS', ''), ('SVC-SP', '')) a,
    (VALUES (55, 'NFeStatusServico'), (57, 'CTeStatusServico')) t(tipo, servico);

CREATE TABLE logsistema (
    sequencia serial PRIMARY KEY,
    tipo integer NOT NULL,
    metodo text,
    solicitacao text,
    descricao text,
    dtinc timestamp NOT NULL DEFAULT now()
);
