-- AvaMobile: dispositivos dos usuários (notificações) e ordens de compra liberadas para o motorista
CREATE TABLE avamobile_dispositivo (
    codigo serial PRIMARY KEY,
    codigousuario integer NOT NULL,
    numeroserial text NOT NULL,
    versaoapp text,
    versaows text,
    marca text,
    modelo text,
    versaoso text,
    idfirebase text,            -- id de registro do dispositivo no serviço de notificações
    contaemail text,
    contatotelefone text,
    dtatualizacao timestamp NOT NULL DEFAULT now(),
    UNIQUE (codigousuario, numeroserial)
);

-- Ordens de compra (abastecimento, peças, serviços) para o motorista; pendente enquanto dtbaixa for nula
CREATE TABLE ordemcompra (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    numero serial,
    motorista text NOT NULL REFERENCES cadastro,
    fornecedor text REFERENCES cadastro,
    veiculo text,
    dtemissao timestamp NOT NULL DEFAULT now(),
    descricao text NOT NULL,
    valor numeric(15,2) NOT NULL DEFAULT 0,
    dtbaixa timestamp,
    PRIMARY KEY (grupo, empresa, numero)
);
