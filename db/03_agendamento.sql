-- Agendamentos de folga (motorista) e de oficina (veículo) do AvaAgendamento.
-- status: 1 = pendente, 2 = aprovado, 3 = recusado, 4 = cancelado (5 = não encontrado, só no retorno).
-- incluidocentral: true quando a central incluiu o agendamento; false quando veio do aplicativo.
CREATE TABLE avamobile_agendamentofolga (
    sequencia serial PRIMARY KEY,
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    motorista text NOT NULL REFERENCES cadastro,
    dtinicio date NOT NULL,
    dtfim date NOT NULL,
    observacao text,
    status integer NOT NULL DEFAULT 1,
    incluidocentral boolean NOT NULL DEFAULT false
);

CREATE TABLE avamobile_agendamentooficina (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    filial integer NOT NULL,
    unidade integer NOT NULL,
    diferenciador integer NOT NULL DEFAULT 1,   -- série da numeração
    numero serial,
    veiculo text NOT NULL,
    motorista text REFERENCES cadastro,
    dtagendamento timestamp NOT NULL,
    observacao text,
    status integer NOT NULL DEFAULT 1,
    incluidocentral boolean NOT NULL DEFAULT false,
    PRIMARY KEY (grupo, empresa, filial, unidade, diferenciador, numero),
    FOREIGN KEY (grupo, empresa, veiculo) REFERENCES veiculo
);
