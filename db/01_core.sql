-- Cadastros básicos do ERP: pessoas (motoristas, clientes, fornecedores) e veículos
CREATE TABLE cadastro (
    codigo text PRIMARY KEY,            -- CNPJ/CPF/código
    razaosocial text,
    dtnascimento date
);

CREATE TABLE veiculo (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo text NOT NULL,               -- placa
    modelo text,
    ativo boolean NOT NULL DEFAULT true,
    PRIMARY KEY (grupo, empresa, codigo)
);

-- Cadastro de ocorrências (coleta/entrega e jornada)
CREATE TABLE ocorrencia (
    grupo integer NOT NULL,
    empresa integer NOT NULL,
    codigo integer NOT NULL,
    descricao text NOT NULL,
    utilizacoletaentrega boolean NOT NULL DEFAULT true,
    utilizajornada boolean NOT NULL DEFAULT false,
    PRIMARY KEY (grupo, empresa, codigo)
);
