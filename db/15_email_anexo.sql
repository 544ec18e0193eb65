-- Os anexos levam a sequência do registro de logemailenviado a que pertencem: um nome de arquivo por registro
ALTER TABLE logemailenviado_anexo ALTER sequencia DROP DEFAULT, ALTER sequencia TYPE integer,
    DROP CONSTRAINT logemailenviado_anexo_pkey, ADD PRIMARY KEY (sequencia, nomearquivo);
DROP SEQUENCE logemailenviado_anexo_sequencia_seq;
