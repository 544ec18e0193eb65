-- Integração Prolog (002): pneus, aferições e checklists (avaliações)
CREATE SCHEMA cyrotra;

ALTER TABLE veiculo
    ADD COLUMN tipoveiculo integer,
    ADD COLUMN marcador integer NOT NULL DEFAULT 0,      -- odômetro
    ADD COLUMN filial integer NOT NULL DEFAULT 1,
    ADD COLUMN unidade integer NOT NULL DEFAULT 1,
    ADD COLUMN veiculoprincipal text,                   -- cavalo em que a carreta está engatada
    ADD COLUMN motorista text;                          -- CPF do motorista que usa o veículo

CREATE TABLE tipoveiculo (codigo serial PRIMARY KEY, descricao text NOT NULL);

CREATE TABLE usuario (
    codigo serial PRIMARY KEY,
    cnpjcpfcodigoausuarioexterno text REFERENCES cadastro
);

CREATE TABLE pneu (
    numerofogo text PRIMARY KEY,
    veiculo text,                                       -- placa em que está montado
    posicao text,
    sulco1 double precision NOT NULL DEFAULT 0,
    sulco2 double precision NOT NULL DEFAULT 0,
    sulco3 double precision NOT NULL DEFAULT 0,
    sulco4 double precision NOT NULL DEFAULT 0,
    vidapneu integer NOT NULL DEFAULT 1,
    pressao integer NOT NULL                            -- pressão recomendada
);

CREATE TABLE afericao (
    grupo integer NOT NULL DEFAULT 1,
    empresa integer NOT NULL DEFAULT 1,
    codigo serial PRIMARY KEY,
    veiculo text NOT NULL,
    marcador integer,                                   -- NULL quando tipomarcador = 0
    tipomarcador integer NOT NULL,
    carreta1 text, carreta2 text, carreta3 text,
    datamedida timestamp NOT NULL,
    colaborador text
);

CREATE TABLE afericao_pneu (
    afericao integer NOT NULL REFERENCES afericao,
    numerofogo text NOT NULL REFERENCES pneu,
    posicao text,
    calibragem integer NOT NULL,
    sulcomm1 double precision, sulcomm2 double precision, sulcomm3 double precision, sulcomm4 double precision,
    PRIMARY KEY (afericao, numerofogo)
);

CREATE TABLE monitoramentomediapneus (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    veiculo text NOT NULL,
    marcadorveiculo integer NOT NULL,
    datamedida timestamp NOT NULL
);

CREATE TABLE questionario (codigo serial PRIMARY KEY, descricao text NOT NULL);

CREATE TABLE questionario_questao (
    questionario integer NOT NULL REFERENCES questionario,
    sequencia integer NOT NULL,
    agrupamento text,
    descricao text NOT NULL,
    complemento text,
    tipoveiculo integer,                                -- só para veículos deste tipo (NULL: todos)
    tipoitem integer NOT NULL DEFAULT 1,
    obrigatorioobservacao integer NOT NULL DEFAULT 0,
    obrigatorioimagem integer NOT NULL DEFAULT 0,
    respostapadrao integer,                             -- sequência da resposta OK
    critico boolean NOT NULL DEFAULT false,             -- resposta diferente da padrão é item crítico
    PRIMARY KEY (questionario, sequencia)
);

CREATE TABLE questionario_resposta (
    questionario integer NOT NULL,
    sequencia integer NOT NULL,
    sequenciaresposta integer NOT NULL,
    descricao text NOT NULL,
    obrigatorioobservacao integer,
    PRIMARY KEY (questionario, sequencia, sequenciaresposta),
    FOREIGN KEY (questionario, sequencia) REFERENCES questionario_questao
);

CREATE TABLE veiculo_questionario (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    veiculo text NOT NULL,
    questionario integer NOT NULL REFERENCES questionario,
    cnpjcpfcodigo text NOT NULL,                        -- cliente
    vinculocnpjcpfcodigo integer,
    PRIMARY KEY (grupo, empresa, veiculo, questionario)
);

CREATE TABLE avaliacao (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo serial,
    questionario integer NOT NULL REFERENCES questionario,
    veiculo text NOT NULL,
    cnpjcpfcodigo text NOT NULL,
    vinculocnpjcpfcodigo integer,
    usuario integer REFERENCES usuario,
    situacaoutilizar integer NOT NULL,                  -- 1 saída, 2 retorno
    motorista text,
    vinculomotorista integer,
    latitude double precision,
    longitude double precision,
    dtemissao timestamp NOT NULL DEFAULT now(),
    dtfinalizacao timestamp,
    observacao text,
    PRIMARY KEY (grupo, empresa, codigo)
);

CREATE TABLE avaliacao_veiculo (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    veiculo text NOT NULL,
    marcadorveiculo integer NOT NULL DEFAULT 0,
    dtinc timestamp NOT NULL DEFAULT clock_timestamp(),
    PRIMARY KEY (grupo, empresa, codigo, veiculo),
    FOREIGN KEY (grupo, empresa, codigo) REFERENCES avaliacao
);

CREATE TABLE avaliacao_resposta (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    sequencia integer NOT NULL,
    sequenciaresposta integer,
    observacao text,
    usuario integer,
    PRIMARY KEY (grupo, empresa, codigo, sequencia),
    FOREIGN KEY (grupo, empresa, codigo) REFERENCES avaliacao
);

-- Aferições

CREATE VIEW vw_afericao AS
SELECT a.grupo, a.empresa, v.filial, v.unidade, a.datamedida, a.codigo AS codigoafericao,
       to_char(a.datamedida, 'DD/MM/YYYY HH24:MI:SS') AS datarealizacao, a.veiculo, a.marcador AS kmveiculo,
       v.tipoveiculo::text AS tipoveiculo, t.descricao AS tipoveiculodescricao,
       a.colaborador AS cpfcolaborador, c.razaosocial AS nomecolaborador
FROM afericao a
JOIN veiculo v ON (v.grupo, v.empresa, v.codigo) = (a.grupo, a.empresa, a.veiculo)
LEFT JOIN tipoveiculo t ON t.codigo = v.tipoveiculo
LEFT JOIN cadastro c ON c.codigo = a.colaborador;

CREATE FUNCTION fnc_integracaoprolog_afericao_incluirregistro(pveiculo text, pmarcador integer, ptipomarcador integer,
    pcarreta1 text, pcarreta2 text, pcarreta3 text, pdatamedida text, pcolaborador text)
RETURNS TABLE (sucesso boolean, sequencia integer, mensagem text) LANGUAGE plpgsql AS $$
DECLARE
    vcodigo integer;
    vdata timestamp := to_timestamp(pdatamedida, 'DD/MM/YYYY HH24:MI:SS');
BEGIN
    IF NOT EXISTS (SELECT 1 FROM veiculo v WHERE v.grupo = 1 AND v.empresa = 1 AND v.codigo = pveiculo AND v.ativo) THEN
        RETURN QUERY SELECT false, 0, 'Veículo ' || pveiculo || ' não encontrado';
        RETURN;
    END IF;
    INSERT INTO afericao (veiculo, marcador, tipomarcador, carreta1, carreta2, carreta3, datamedida, colaborador)
    VALUES (pveiculo, CASE WHEN ptipomarcador = 0 THEN NULL ELSE pmarcador END, ptipomarcador,
            nullif(pcarreta1, ''), nullif(pcarreta2, ''), nullif(pcarreta3, ''), vdata, pcolaborador)
    RETURNING codigo INTO vcodigo;
    IF ptipomarcador <> 0 THEN
        UPDATE veiculo v SET marcador = greatest(v.marcador, pmarcador) WHERE v.grupo = 1 AND v.empresa = 1 AND v.codigo = pveiculo;
        INSERT INTO monitoramentomediapneus VALUES (1, 1, pveiculo, pmarcador, vdata);
    END IF;
    RETURN QUERY SELECT true, vcodigo, 'Aferição ' || vcodigo || ' incluída';
END $$;

-- Mede um pneu na última aferição do veículo (ou carreta) em que ele está montado
CREATE FUNCTION fnc_integracaoprolog_afericao_incluirmedida(pnumerofogo text, psulco1 double precision, psulco2 double precision,
    psulco3 double precision, psulco4 double precision, pcalibragem integer)
RETURNS boolean LANGUAGE sql AS $$
    INSERT INTO afericao_pneu
    SELECT a.codigo, p.numerofogo, p.posicao, pcalibragem, psulco1, psulco2, psulco3, psulco4
    FROM pneu p JOIN afericao a ON p.veiculo IN (a.veiculo, a.carreta1, a.carreta2, a.carreta3)
    WHERE p.numerofogo = pnumerofogo
    ORDER BY a.codigo DESC LIMIT 1
    ON CONFLICT (afericao, numerofogo) DO UPDATE SET calibragem = EXCLUDED.calibragem, sulcomm1 = EXCLUDED.sulcomm1,
        sulcomm2 = EXCLUDED.sulcomm2, sulcomm3 = EXCLUDED.sulcomm3, sulcomm4 = EXCLUDED.sulcomm4;
    UPDATE pneu SET sulco1 = psulco1, sulco2 = psulco2, sulco3 = psulco3, sulco4 = psulco4
    WHERE numerofogo = pnumerofogo RETURNING true;
$$;

CREATE FUNCTION cyrotra.fnc_listar_afericoespneus(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdatainicial text, pdatafinal text, pveiculo text, ptipoveiculo text, pordem text, p_offset integer, p_limit integer)
RETURNS TABLE (codigoafericao integer, datarealizacao text, veiculo text, kmveiculo integer, tipoveiculo text,
    tipoveiculodescricao text, cpfcolaborador text, nomecolaborador text) LANGUAGE sql AS $$
    SELECT a.codigoafericao, a.datarealizacao, a.veiculo, a.kmveiculo, a.tipoveiculo, a.tipoveiculodescricao, a.cpfcolaborador, a.nomecolaborador
    FROM vw_afericao a
    WHERE a.grupo = pgrupo AND a.empresa = pempresa AND pfilial IN (0, a.filial) AND punidade IN (0, a.unidade)
      AND a.datamedida::date BETWEEN coalesce(nullif(pdatainicial, '')::date, '-infinity') AND coalesce(nullif(pdatafinal, '')::date, 'infinity')
      AND pveiculo IN ('', a.veiculo) AND ptipoveiculo IN ('', a.tipoveiculo)
    ORDER BY a.datamedida DESC, a.codigoafericao DESC
    OFFSET p_offset LIMIT nullif(p_limit, 0)
$$;

CREATE FUNCTION cyrotra.fnc_buscar_afericoespneus(pgrupo integer, pempresa integer, pcodigo integer)
RETURNS TABLE (codigoafericao integer, datarealizacao text, veiculo text, kmveiculo integer, tipoveiculo text,
    tipoveiculodescricao text, cpfcolaborador text, nomecolaborador text, numerofogopneu text, posicaopneu text,
    calibragem integer, pressaomodelopneu integer, sulcomm1 double precision, sulcomm2 double precision,
    sulcomm3 double precision, sulcomm4 double precision) LANGUAGE sql AS $$
    SELECT a.codigoafericao, a.datarealizacao, a.veiculo, a.kmveiculo, a.tipoveiculo, a.tipoveiculodescricao, a.cpfcolaborador,
           a.nomecolaborador, m.numerofogo, m.posicao, m.calibragem, p.pressao, m.sulcomm1, m.sulcomm2, m.sulcomm3, m.sulcomm4
    FROM vw_afericao a
    JOIN afericao_pneu m ON m.afericao = a.codigoafericao
    JOIN pneu p ON p.numerofogo = m.numerofogo
    WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.codigoafericao = pcodigo
    ORDER BY m.posicao
$$;

-- Cadastros

CREATE FUNCTION cyrotra.fnc_listar_tipoveiculo() RETURNS TABLE (codigo integer, descricao text) LANGUAGE sql AS $$
    SELECT t.codigo, t.descricao FROM tipoveiculo t ORDER BY t.codigo
$$;

CREATE FUNCTION cyrotra.fnc_listar_veiculos(ptipoveiculo text) RETURNS TABLE (placa text) LANGUAGE sql AS $$
    SELECT v.codigo FROM veiculo v WHERE v.ativo AND v.tipoveiculo::text = ptipoveiculo ORDER BY v.codigo
$$;

-- Veículos ativos, pelo código ou pela placa ('' em ambos: todos)
CREATE FUNCTION fnc_integracaoprolog_cadastro_veiculo(pcodigo text, pplaca text)
RETURNS TABLE (veiculo text, marcador integer, dtultimaafericao text, modelo text, quantidadepneu integer,
    tipoveiculo text, tipoveiculodescricao text) LANGUAGE sql AS $$
    SELECT v.codigo, v.marcador,
           (SELECT to_char(max(a.datamedida), 'DD/MM/YYYY HH24:MI:SS') FROM afericao a WHERE a.veiculo = v.codigo),
           v.modelo, (SELECT count(*)::integer FROM pneu p WHERE p.veiculo = v.codigo), v.tipoveiculo::text, t.descricao
    FROM veiculo v LEFT JOIN tipoveiculo t ON t.codigo = v.tipoveiculo
    WHERE v.ativo AND pcodigo IN ('', v.codigo) AND pplaca IN ('', v.codigo)
    ORDER BY v.codigo
$$;

CREATE FUNCTION fnc_integracaoprolog_cadastro_pneus(pveiculo text)
RETURNS TABLE (numerofogo text, posicao text, sulco1 double precision, sulco2 double precision, sulco3 double precision,
    sulco4 double precision, vidapneu integer, pressao integer) LANGUAGE sql AS $$
    SELECT p.numerofogo, p.posicao, p.sulco1, p.sulco2, p.sulco3, p.sulco4, p.vidapneu, p.pressao
    FROM pneu p WHERE p.veiculo = pveiculo ORDER BY p.posicao
$$;

-- Avaliações (checklists)

-- Uma linha por veículo × questão × opção de resposta; sem avaliação (pcodigo NULL), uma linha de erro
CREATE TYPE avaliacao_linha AS (
    erro boolean, erromensagem text, veiculo text, tipoveiculo integer, ultimomarcadorveiculo integer,
    grupo integer, empresa integer, codigo integer, sequencia integer, sequenciaresposta integer, dtemissao timestamp,
    utilizacao integer, tipoitem integer, obrigatorioobservacao integer, obrigatorioimagem integer, respostapadrao integer,
    grupoquestionariodescricao text, questaodescricao text, questaocomplementodescricao text,
    obrigatorioobservacaoresposta integer, respostadescricao text);

CREATE FUNCTION avaliacao_linhas(pgrupo integer, pempresa integer, pcodigo integer) RETURNS SETOF avaliacao_linha LANGUAGE plpgsql AS $$
DECLARE r avaliacao_linha;
BEGIN
    IF pcodigo IS NULL THEN
        r.erro := true;
        r.erromensagem := 'Nenhum questionário do cliente para o veículo';
        RETURN NEXT r;
        RETURN;
    END IF;
    RETURN QUERY
    SELECT false, NULL::text, v.codigo, coalesce(v.tipoveiculo, 0), v.marcador, a.grupo, a.empresa, a.codigo, q.sequencia,
           o.sequenciaresposta, a.dtemissao, a.situacaoutilizar, q.tipoitem, q.obrigatorioobservacao, q.obrigatorioimagem,
           q.respostapadrao, q.agrupamento, q.descricao, q.complemento, o.obrigatorioobservacao, o.descricao
    FROM avaliacao a
    JOIN avaliacao_veiculo av ON (av.grupo, av.empresa, av.codigo) = (a.grupo, a.empresa, a.codigo)
    JOIN veiculo v ON (v.grupo, v.empresa, v.codigo) = (a.grupo, a.empresa, av.veiculo)
    JOIN questionario_questao q ON q.questionario = a.questionario AND (q.tipoveiculo IS NULL OR q.tipoveiculo = v.tipoveiculo)
    JOIN questionario_resposta o ON (o.questionario, o.sequencia) = (q.questionario, q.sequencia)
    WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.codigo = pcodigo
    ORDER BY av.veiculo, q.sequencia, o.sequenciaresposta;
END $$;

-- Cria a avaliação do veículo e das carretas engatadas (as que têm questões); NULL sem questionário do cliente
CREATE FUNCTION avaliacao_criar(pgrupo integer, pempresa integer, pveiculo text, pcliente text, pvinculo integer, pusuario integer,
    ptipo integer, platitude double precision, plongitude double precision) RETURNS integer LANGUAGE plpgsql AS $$
DECLARE
    vquestionario integer;
    vcodigo integer;
BEGIN
    SELECT vq.questionario INTO vquestionario
    FROM veiculo_questionario vq JOIN veiculo v ON (v.grupo, v.empresa, v.codigo) = (vq.grupo, vq.empresa, vq.veiculo) AND v.ativo
    WHERE vq.grupo = pgrupo AND vq.empresa = pempresa AND vq.veiculo = pveiculo AND vq.cnpjcpfcodigo = pcliente
      AND coalesce(vq.vinculocnpjcpfcodigo, 0) = pvinculo
    ORDER BY vq.questionario LIMIT 1;
    IF vquestionario IS NULL THEN
        RETURN NULL;
    END IF;
    INSERT INTO avaliacao (grupo, empresa, questionario, veiculo, cnpjcpfcodigo, vinculocnpjcpfcodigo, usuario, situacaoutilizar, latitude, longitude)
    VALUES (pgrupo, pempresa, vquestionario, pveiculo, pcliente, nullif(pvinculo, 0), pusuario, ptipo, platitude, plongitude)
    RETURNING codigo INTO vcodigo;
    INSERT INTO avaliacao_veiculo (grupo, empresa, codigo, veiculo)
    SELECT pgrupo, pempresa, vcodigo, v.codigo FROM veiculo v
    WHERE v.grupo = pgrupo AND v.empresa = pempresa AND v.ativo AND (v.codigo = pveiculo OR v.veiculoprincipal = pveiculo)
      AND EXISTS (SELECT 1 FROM questionario_questao q WHERE q.questionario = vquestionario AND (q.tipoveiculo IS NULL OR q.tipoveiculo = v.tipoveiculo));
    RETURN vcodigo;
END $$;

-- Devolve a avaliação aberta de hoje com os mesmos argumentos, ou cria uma: chamadas repetidas dão a mesma avaliação
CREATE FUNCTION cyrotra.fnc_avaliacao_gerar_cyrotra(pgrupo integer, pempresa integer, pveiculo text, pcliente text, pvinculo integer,
    pusuario integer, ptipo integer) RETURNS SETOF avaliacao_linha LANGUAGE plpgsql AS $$
DECLARE vcodigo integer;
BEGIN
    SELECT a.codigo INTO vcodigo FROM avaliacao a
    WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.veiculo = pveiculo AND a.cnpjcpfcodigo = pcliente
      AND coalesce(a.vinculocnpjcpfcodigo, 0) = pvinculo AND a.situacaoutilizar = ptipo
      AND a.dtemissao::date = current_date AND a.dtfinalizacao IS NULL
    ORDER BY a.codigo DESC LIMIT 1;
    RETURN QUERY SELECT * FROM avaliacao_linhas(pgrupo, pempresa,
        coalesce(vcodigo, avaliacao_criar(pgrupo, pempresa, pveiculo, pcliente, pvinculo, pusuario, ptipo, NULL, NULL)));
END $$;

-- Cria uma avaliação de saída com a posição do aparelho
CREATE FUNCTION fnc_dratevioi_avaliacao_incluir(pgrupo integer, pempresa integer, pveiculo text, pcliente text, pvinculo integer,
    pusuario integer, platitude double precision, plongitude double precision) RETURNS SETOF avaliacao_linha LANGUAGE sql AS $$
    SELECT * FROM avaliacao_linhas(pgrupo, pempresa,
        avaliacao_criar(pgrupo, pempresa, pveiculo, pcliente, pvinculo, pusuario, 1, platitude, plongitude))
$$;

-- Questionários dos veículos ativos que o motorista usa, com o cliente de cada um
CREATE FUNCTION fnc_integracaoprolog_checklist_questionariosdisponiveis(pcpf text)
RETURNS TABLE (codigoquestionario integer, veiculo text, vinculocnpjcpfcodigo integer, cnpjcpfcodigo text,
    questionariodescricao text, razaosocial text) LANGUAGE sql AS $$
    SELECT q.codigo, v.codigo, vq.vinculocnpjcpfcodigo, vq.cnpjcpfcodigo, q.descricao, c.razaosocial
    FROM veiculo v
    JOIN veiculo_questionario vq ON (vq.grupo, vq.empresa, vq.veiculo) = (v.grupo, v.empresa, v.codigo)
    JOIN questionario q ON q.codigo = vq.questionario
    LEFT JOIN cadastro c ON c.codigo = vq.cnpjcpfcodigo
    WHERE v.ativo AND v.motorista = pcpf
    ORDER BY q.codigo, v.codigo
$$;

-- Grava (ou troca) a resposta de uma questão da avaliação aberta; sem linha se a avaliação, questão ou opção não existe
CREATE FUNCTION fnc_dratevioi_avaliacao_incluir_resposta(pgrupo integer, pempresa integer, pcodigo integer, psequencia integer,
    pusuario integer, psequenciaresposta integer, pobservacao text) RETURNS TABLE (codigo integer, sequencia integer) LANGUAGE sql AS $$
    INSERT INTO avaliacao_resposta (grupo, empresa, codigo, sequencia, sequenciaresposta, observacao, usuario)
    SELECT a.grupo, a.empresa, a.codigo, q.sequencia, psequenciaresposta, nullif(pobservacao, ''), pusuario
    FROM avaliacao a JOIN questionario_questao q ON q.questionario = a.questionario AND q.sequencia = psequencia
    WHERE a.grupo = pgrupo AND a.empresa = pempresa AND a.codigo = pcodigo AND a.dtfinalizacao IS NULL
      AND (psequenciaresposta IS NULL OR EXISTS (SELECT 1 FROM questionario_resposta o
           WHERE (o.questionario, o.sequencia, o.sequenciaresposta) = (q.questionario, q.sequencia, psequenciaresposta)))
    ON CONFLICT (grupo, empresa, codigo, sequencia) DO UPDATE
        SET sequenciaresposta = EXCLUDED.sequenciaresposta, observacao = EXCLUDED.observacao, usuario = EXCLUDED.usuario
    RETURNING codigo, sequencia
$$;

CREATE FUNCTION cyrotra.fnc_avaliacao_finalizar_cyrotra(pgrupo integer, pempresa integer, pavaliacao integer, pusuario integer,
    pobservacao text, podometro integer) RETURNS boolean LANGUAGE sql AS $$
    UPDATE avaliacao_veiculo av SET marcadorveiculo = podometro FROM avaliacao a
    WHERE (av.grupo, av.empresa, av.codigo, av.veiculo) = (a.grupo, a.empresa, a.codigo, a.veiculo)
      AND a.grupo = pgrupo AND a.empresa = pempresa AND a.codigo = pavaliacao AND a.dtfinalizacao IS NULL;
    UPDATE avaliacao SET dtfinalizacao = now(), observacao = nullif(pobservacao, '')
    WHERE grupo = pgrupo AND empresa = pempresa AND codigo = pavaliacao AND dtfinalizacao IS NULL RETURNING true;
$$;

-- Avaliações finalizadas: cabeçalho; respostas OK são as iguais à resposta padrão da questão
CREATE VIEW vw_checklist AS
SELECT a.grupo, a.empresa, v.filial, v.unidade, v.tipoveiculo::text AS tipoveiculo, a.dtemissao,
       a.codigo AS codigochecklist, a.questionario AS codigomodelo, to_char(a.dtfinalizacao, 'DD/MM/YYYY HH24:MI:SS') AS dtrealizacao,
       av.marcadorveiculo AS kmveiculo, a.veiculo, n.qtdrespostanok, n.qtdrespostaok,
       to_char(a.dtfinalizacao - a.dtemissao, 'HH24:MI:SS') AS temporealizacao,
       CASE a.situacaoutilizar WHEN 1 THEN 'Saida' ELSE 'Retorno' END AS tipochecklist,
       c.razaosocial AS nomecolaborador, m.cpf AS cpfcolaborador
FROM avaliacao a
JOIN veiculo v ON (v.grupo, v.empresa, v.codigo) = (a.grupo, a.empresa, a.veiculo)
LEFT JOIN avaliacao_veiculo av ON (av.grupo, av.empresa, av.codigo, av.veiculo) = (a.grupo, a.empresa, a.codigo, a.veiculo)
LEFT JOIN usuario u ON u.codigo = a.usuario
CROSS JOIN LATERAL (SELECT coalesce(nullif(a.motorista, ''), u.cnpjcpfcodigoausuarioexterno) AS cpf) m
LEFT JOIN cadastro c ON c.codigo = m.cpf
CROSS JOIN LATERAL (
    SELECT count(*) FILTER (WHERE r.sequenciaresposta <> q.respostapadrao)::integer AS qtdrespostanok,
           count(*) FILTER (WHERE r.sequenciaresposta = q.respostapadrao)::integer AS qtdrespostaok
    FROM avaliacao_resposta r JOIN questionario_questao q ON (q.questionario, q.sequencia) = (a.questionario, r.sequencia)
    WHERE (r.grupo, r.empresa, r.codigo) = (a.grupo, a.empresa, a.codigo)) n
WHERE a.dtfinalizacao IS NOT NULL;

CREATE FUNCTION cyrotra.fnc_buscar_checklist(pgrupo integer, pempresa integer, pcodigo integer)
RETURNS TABLE (codigochecklist integer, codigomodelo integer, dtrealizacao text, kmveiculo integer, veiculo text,
    qtdrespostanok integer, qtdrespostaok integer, temporealizacao text, tipochecklist text, nomecolaborador text,
    cpfcolaborador text, questao text, questaocomplemento text, opcoesresposta text, resposta text, observacaoresposta text)
LANGUAGE sql AS $$
    SELECT c.codigochecklist, c.codigomodelo, c.dtrealizacao, c.kmveiculo, c.veiculo, c.qtdrespostanok, c.qtdrespostaok,
           c.temporealizacao, c.tipochecklist, c.nomecolaborador, c.cpfcolaborador, q.descricao, q.complemento,
           (SELECT string_agg(o.descricao, '|' ORDER BY o.sequenciaresposta) FROM questionario_resposta o
             WHERE (o.questionario, o.sequencia) = (q.questionario, q.sequencia)),
           e.descricao, r.observacao
    FROM vw_checklist c
    JOIN questionario_questao q ON q.questionario = c.codigomodelo
    LEFT JOIN avaliacao_resposta r ON (r.grupo, r.empresa, r.codigo, r.sequencia) = (c.grupo, c.empresa, c.codigochecklist, q.sequencia)
    LEFT JOIN questionario_resposta e ON (e.questionario, e.sequencia, e.sequenciaresposta) = (q.questionario, q.sequencia, r.sequenciaresposta)
    WHERE c.grupo = pgrupo AND c.empresa = pempresa AND c.codigochecklist = pcodigo
      AND q.sequencia IN (SELECT l.sequencia FROM avaliacao_linhas(pgrupo, pempresa, pcodigo) l)
    ORDER BY q.sequencia
$$;

-- Filtros de texto vazios e filial/unidade 0 não filtram
CREATE FUNCTION cyrotra.fnc_listar_checklist(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdatainicial date, pdatafinal date, pveiculo text, ptipoveiculo text, pcolaborador text)
RETURNS TABLE (codigochecklist integer, codigomodelo integer, dtrealizacao text, kmveiculo integer, veiculo text,
    qtdrespostanok integer, qtdrespostaok integer, temporealizacao text, tipochecklist text, nomecolaborador text,
    cpfcolaborador text) LANGUAGE sql AS $$
    SELECT c.codigochecklist, c.codigomodelo, c.dtrealizacao, c.kmveiculo, c.veiculo, c.qtdrespostanok, c.qtdrespostaok,
           c.temporealizacao, c.tipochecklist, c.nomecolaborador, c.cpfcolaborador
    FROM vw_checklist c
    WHERE c.grupo = pgrupo AND c.empresa = pempresa AND pfilial IN (0, c.filial) AND punidade IN (0, c.unidade)
      AND c.dtemissao::date BETWEEN pdatainicial AND pdatafinal
      AND pveiculo IN ('', c.veiculo) AND ptipoveiculo IN ('', c.tipoveiculo) AND pcolaborador IN ('', c.cpfcolaborador)
    ORDER BY c.dtemissao, c.codigochecklist
$$;

-- Farol: por dia e veículo ativo, os itens críticos ("descrição,data|...", com pretroativo também os de dias anteriores)
-- e as avaliações finalizadas do dia ("tipo;data;código;colaborador|...")
CREATE FUNCTION cyrotra.fnc_relatorio_farolveiculos(pgrupo integer, pempresa integer, pfilial integer, punidade integer,
    pdatainicial date, pdatafinal date, pretroativo boolean)
RETURNS TABLE (dtfarol text, veiculo text, itenscriticos text, checklists text) LANGUAGE sql AS $$
    SELECT to_char(d, 'YYYY-MM-DD'), v.codigo,
           (SELECT string_agg(translate(q.descricao, ',|', '  ') || ',' || to_char(a.dtemissao, 'DD/MM/YYYY HH24:MI'), '|' ORDER BY a.dtemissao, q.sequencia)
              FROM avaliacao a
              JOIN avaliacao_resposta r ON (r.grupo, r.empresa, r.codigo) = (a.grupo, a.empresa, a.codigo)
              JOIN questionario_questao q ON (q.questionario, q.sequencia) = (a.questionario, r.sequencia)
             WHERE (a.grupo, a.empresa, a.veiculo) = (v.grupo, v.empresa, v.codigo) AND a.dtfinalizacao IS NOT NULL
               AND q.critico AND r.sequenciaresposta <> q.respostapadrao
               AND (a.dtemissao::date = d OR (pretroativo AND a.dtemissao::date < d))),
           (SELECT string_agg(c.tipochecklist || ';' || c.dtrealizacao || ';' || c.codigochecklist || ';'
                              || translate(coalesce(c.nomecolaborador, ''), ';|', '  '), '|' ORDER BY c.dtemissao)
              FROM vw_checklist c WHERE (c.grupo, c.empresa, c.veiculo) = (v.grupo, v.empresa, v.codigo) AND c.dtemissao::date = d)
    FROM veiculo v, (SELECT pdatainicial + i AS d FROM generate_series(0, pdatafinal - pdatainicial) i) g
    WHERE v.grupo = pgrupo AND v.empresa = pempresa AND v.ativo AND pfilial IN (0, v.filial) AND punidade IN (0, v.unidade)
    ORDER BY d, v.codigo
$$;
