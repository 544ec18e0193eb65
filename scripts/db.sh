#!/bin/bash
# Starts a private PostgreSQL cluster (trust authentication, user postgres) on $DRATEVIO_PGPORT
# and creates or updates the database $DRATEVIO_DB from db/*.sql. With "fresh", an existing database is dropped first.
set -e
source "$(dirname "$0")/env.sh"
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
as_pg() { runuser -u postgres -- "$@"; }
if [ ! -f "$DRATEVIO_PGDATA/PG_VERSION" ]; then
    mkdir -p "$DRATEVIO_PGDATA" && chown postgres "$DRATEVIO_PGDATA"
    as_pg "$PGBIN/initdb" -D "$DRATEVIO_PGDATA" -A trust -U postgres -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! "$PGBIN/pg_isready" -q -h 127.0.0.1 -p "$DRATEVIO_PGPORT"; then
    # a server that does not answer may still be going away, or be gone and have left its pid file behind
    for i in $(seq 20); do as_pg "$PGBIN/pg_ctl" -D "$DRATEVIO_PGDATA" status >/dev/null 2>&1 || break; sleep 0.5; done
    rm -f "$DRATEVIO_PGDATA/postmaster.pid" "/tmp/.s.PGSQL.$DRATEVIO_PGPORT.lock"
    as_pg "$PGBIN/pg_ctl" -D "$DRATEVIO_PGDATA" -l "$DRATEVIO_PGDATA/server.log" -w \
        -o "-p $DRATEVIO_PGPORT -k /tmp -c listen_addresses=127.0.0.1 -c datestyle='iso, dmy'" start >/dev/null
fi
PSQL="$PGBIN/psql -X -q -h 127.0.0.1 -p $DRATEVIO_PGPORT -U postgres -v ON_ERROR_STOP=1"
[ "$1" = fresh ] && $PSQL -d postgres -c "DROP DATABASE IF EXISTS $DRATEVIO_DB"
[ -n "$($PSQL -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$DRATEVIO_DB'")" ] || $PSQL -d postgres -c "CREATE DATABASE $DRATEVIO_DB"
# each file of db/ is applied once, in order; db_aplicado keeps the ones already applied
$PSQL -d "$DRATEVIO_DB" -c "SET client_min_messages = warning; CREATE TABLE IF NOT EXISTS db_aplicado (arquivo text PRIMARY KEY)"
for f in "$ROOT"/db/*.sql; do
    n=$(basename "$f")
    [ -n "$($PSQL -d "$DRATEVIO_DB" -tAc "SELECT 1 FROM db_aplicado WHERE arquivo = '$n'")" ] && continue
    $PSQL -d "$DRATEVIO_DB" -1 -f "$f" -c "INSERT INTO db_aplicado VALUES ('$n')"
done
