-- EFD-Reinf (tipo de documento 168): declarações, eventos e seus detalhes, ocorrências dos lotes, totais do fechamento (R-2099)

-- O lote da EFD-Reinf pertence a uma declaração; o documento do lote é um evento (numerosequenciadocumento = idreinfdeclaracaoevento)
ALTER TABLE documentoeletronico_lote ADD COLUMN idreinfdeclaracao bigint;
ALTER TABLE documentoeletronico_lote_documento ADD COLUMN situacao integer NOT NULL DEFAULT 1,
    ADD COLUMN codigostatusresposta integer, ADD COLUMN descricaostatusresposta text;

CREATE TABLE documentoeletronico_lote_ocorrencia (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    sequencia integer NOT NULL,
    codigoretorno text,
    descricaoretorno text,
    informacoesadicionais text,
    dtinc timestamp NOT NULL,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote, sequencia),
    FOREIGN KEY (grupo, empresa, uf, tipodocumento, numerolote) REFERENCES documentoeletronico_lote
);

CREATE TABLE documentoeletronico_lote_documento_ocorrencia (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    uf text NOT NULL,
    tipodocumento integer NOT NULL,
    numerolote bigint NOT NULL,
    sequenciadocumento integer NOT NULL,
    sequencia integer NOT NULL,
    codigoretorno text,
    descricaoretorno text,
    informacoesadicionais text,
    dtinc timestamp NOT NULL,
    PRIMARY KEY (grupo, empresa, uf, tipodocumento, numerolote, sequenciadocumento, sequencia),
    FOREIGN KEY (grupo, empresa, uf, tipodocumento, numerolote, sequenciadocumento) REFERENCES documentoeletronico_lote_documento
);

-- Situação do documento (2 = com erro, 3 = sucesso) para o código (só dígitos) devolvido pelo órgão
CREATE TABLE documentoeletronicoretorno (
    tipodocumento integer NOT NULL,
    codigo integer NOT NULL,
    descricao text,
    codigostatusdocumento integer,
    PRIMARY KEY (tipodocumento, codigo)
);
INSERT INTO documentoeletronicoretorno VALUES
    (168, 1005, 'Período de apuração fechado', 2), (168, 1010, 'Campo obrigatório não informado', 2),
    (168, 1020, 'Valor fora do formato', 2), (168, 1030, 'Assinatura inválida', 2), (168, 1050, 'Recibo não encontrado', 2);

-- Dados da software house enviados no R-1000 (linha 1)
CREATE TABLE aboutjetclass (
    id integer PRIMARY KEY,
    cnpjsoftwarehousereinf text,
    razaosocialshreinf text,
    nomecontatoshreinf text,
    telefonecontatoshreinf text,
    emailcontatoshreinf text
);
INSERT INTO aboutjetclass VALUES (1, '11.222.333/0001-81', 'DrateVio Sistemas Ltda', 'Suporte DrateVio', '1133334444', 'reinf@dratevio.com.br');

-- Recepção de lote (63) e consultas (78): os serviços substitutos em 127.0.0.1:8080/stubs/
INSERT INTO estado_parametrodocumentoeletronico
SELECT 'BRA', e.uf, 168, t.tipo, 'http://127.0.0.1:8080/stubs/' || t.servico || '.asmx', 'http://127.0.0.1:8080/stubs/' || t.servico || '.asmx'
FROM estado e, (VALUES (63, 'RecepcaoLoteReinf'), (78, 'ConsultasReinf')) t(tipo, servico);

-- Declaração (ambiente 1 produção, 2 homologação) e seus eventos; situacaoevento 1 = R-2099 aceito, 2 = erro, 3 = aceito
CREATE TABLE reinf_declaracao (
    idreinfdeclaracao bigserial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    perapur text,
    tipoambiente integer NOT NULL DEFAULT 2
);

CREATE TABLE reinf_declaracao_evento (
    idreinfdeclaracaoevento bigserial PRIMARY KEY,
    idreinfdeclaracao bigint NOT NULL REFERENCES reinf_declaracao,
    idevento text NOT NULL,
    tipoevento text NOT NULL,
    tipoambiente integer NOT NULL DEFAULT 2,
    procemi text NOT NULL DEFAULT '1',
    verproc text NOT NULL DEFAULT 'DrateVio 1.0',
    tpinsc text NOT NULL DEFAULT '1',
    nrinsccontribuinte text NOT NULL,
    indretif text DEFAULT '1',
    nrreciboretif text,
    perapur text,
    nrreciboevento text,
    situacaoevento integer NOT NULL DEFAULT 0
);

CREATE TABLE reinf_declaracao_evento_r1000 (
    idreinfdeclaracaoevento bigint PRIMARY KEY REFERENCES reinf_declaracao_evento,
    operacao text NOT NULL,
    perinivalid text,
    perfimvalid text,
    classificacaotributaria text,
    indescrituracao text,
    inddesoneracao text,
    indacordoisenmulta text,
    situacaopj integer,
    nomectt text,
    cpfctt text,
    fonefixoctt text,
    fonecelctt text,
    emailctt text
);

CREATE TABLE reinf_declaracao_evento_r2010 (
    idreinfdeclaracaoevento bigint PRIMARY KEY REFERENCES reinf_declaracao_evento,
    tpinscestab text, nrinscestab text, indobra text, cnpjprestador text, indcprb text,
    vlrtotalbruto numeric(14,2), vlrtotalbaseret numeric(14,2), vlrtotalretprinc numeric(14,2),
    vlrtotalretadic numeric(14,2), vlrtotalnretprinc numeric(14,2), vlrtotalnretadic numeric(14,2)
);

CREATE TABLE reinf_declaracao_evento_r2020 (
    idreinfdeclaracaoevento bigint PRIMARY KEY REFERENCES reinf_declaracao_evento,
    tpinscestabprest text, nrinscestabprest text, tpinsctomador text, nrinsctomador text, indobra text,
    vlrtotalbruto numeric(14,2), vlrtotalbaseret numeric(14,2), vlrtotalretprinc numeric(14,2),
    vlrtotalretadic numeric(14,2), vlrtotalnretprinc numeric(14,2), vlrtotalnretadic numeric(14,2)
);

CREATE TABLE reinf_declaracao_evento_r2060 (
    idreinfdeclaracaoevento bigint PRIMARY KEY REFERENCES reinf_declaracao_evento,
    tpinscestab integer, nrinscestab text,
    vlrrecbrutatotal numeric(14,2), vlrcpapurtotal numeric(14,2), vlrcprbsusptotal numeric(14,2)
);

-- Fechamento: indicadores 'S'/'N' dos eventos do período
CREATE TABLE reinf_declaracao_evento_r2099 (
    idreinfdeclaracaoeventor2099 bigserial PRIMARY KEY,
    idreinfdeclaracaoevento bigint NOT NULL REFERENCES reinf_declaracao_evento,
    cpfresp text, email text, nmresp text, telefone text, comsemmovto text,
    evtservtm text, evtservpr text, evtassdesprec text, evtassdesprep text, evtcomprod text, evtcprb text, evtpgtos text
);

CREATE TABLE reinf_declaracao_evento_r9000 (
    idreinfdeclaracaoevento bigint PRIMARY KEY REFERENCES reinf_declaracao_evento,
    nrrecevt text, perapur text, tpevento text
);

-- Notas fiscais (R-2010/R-2020) e seus tipos de serviço
CREATE TABLE reinf_declaracao_evento_nfs (
    idreinfdeclaracaoeventonfs bigserial PRIMARY KEY,
    idreinfdeclaracaoevento bigint NOT NULL REFERENCES reinf_declaracao_evento,
    seriedocto text, numdocto text, dtemissaonf date, vlrbruto numeric(14,2), obs text
);

CREATE TABLE reinf_declaracao_evento_nfs_tiposervico (
    idreinfdeclaracaoeventonfs bigint NOT NULL REFERENCES reinf_declaracao_evento_nfs,
    tiposervico text, vlrbaseret numeric(14,2), vlrretencao numeric(14,2), vlrretsub numeric(14,2), vlrnretprinc numeric(14,2),
    vlrservicos15 numeric(14,2), vlrservicos20 numeric(14,2), vlrservicos25 numeric(14,2), vlradicional numeric(14,2), vlrnretadic numeric(14,2)
);

-- Atividades econômicas (R-2060) e seus ajustes
CREATE TABLE reinf_declaracao_evento_atividade_economica (
    idreinfdeclaracaoeventoatividade bigserial PRIMARY KEY,
    idreinfdeclaracaoevento bigint NOT NULL REFERENCES reinf_declaracao_evento,
    codatividadeeconomica text, vlrrecbrutaatividade numeric(14,2), vlrexcrecbruta numeric(14,2),
    vlradicrecbruta numeric(14,2), vlrbccprb numeric(14,2), vlrcprbapur numeric(14,2)
);

CREATE TABLE reinf_declaracao_evento_ajuste (
    idreinfdeclaracaoeventoatividade bigint NOT NULL REFERENCES reinf_declaracao_evento_atividade_economica,
    tpajuste integer, codajuste integer, descajuste text, dtajuste date, vlrajuste numeric(14,2)
);

-- Totais do fechamento devolvidos pela consulta (R-5011)
CREATE TABLE reinf_declaracao_evento_r2099_sumario_rcoml (
    idreinfdeclaracaoeventor2099rcoml bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099 bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099,
    crcoml text, vlrcrcoml numeric(14,2), vlrcrcomlsusp numeric(14,2), dtinc timestamp NOT NULL
);

CREATE TABLE reinf_declaracao_evento_r2099_sumario_rcprb (
    idreinfdeclaracaoeventor2099rcprb bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099 bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099,
    crcprb text, vlrcrcprb numeric(14,2), vlrcrcprbsusp numeric(14,2), dtinc timestamp NOT NULL
);

CREATE TABLE reinf_declaracao_evento_r2099_sumario_rprest (
    idreinfdeclaracaoeventor2099rprest bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099 bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099,
    tpinsctomador integer, nrinsctomador text, vlrtotalbaseret numeric(14,2), vlrtotalretprinc numeric(14,2),
    vlrtotalretadic numeric(14,2), vlrtotalnretprinc numeric(14,2), vlrtotalnretadic numeric(14,2), dtinc timestamp NOT NULL
);

CREATE TABLE reinf_declaracao_evento_r2099_sumario_rrecrepad (
    idreinfdeclaracaoeventor2099rrecrepad bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099 bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099,
    cnpjassocdesp text, crrecrepad text, vlrcrrecrepad numeric(14,2), vlrcrrecrepadsusp numeric(14,2), vlrtotalrep numeric(14,2), dtinc timestamp NOT NULL
);

CREATE TABLE reinf_declaracao_evento_r2099_sumario_rtom (
    idreinfdeclaracaoeventor2099rtom bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099 bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099,
    cnpjprestador text, vlrtotalbaseret numeric(14,2), dtinc timestamp NOT NULL
);

CREATE TABLE reinf_declaracao_evento_r2099_sumario_rtom_info (
    idreinfdeclaracaoeventor2099rtominfo bigserial PRIMARY KEY,
    idreinfdeclaracaoeventor2099rtom bigint NOT NULL REFERENCES reinf_declaracao_evento_r2099_sumario_rtom,
    crtom text, vlrcrtom numeric(14,2), vlrcrtomsusp numeric(14,2), dtinc timestamp NOT NULL
);
