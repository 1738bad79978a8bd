#!/usr/bin/env bash
# Makes a clean machine ready for the build, tests and examples; safe to run twice.
# Installs the Debian packages it lacks, starts a throwaway PostgreSQL cluster as the postgres
# user on 127.0.0.1:$PGPORT (the port the App.config connection strings name), creates the
# databases infosat and contanet and loads their schemas.
set -euo pipefail
ROOT=$(cd "$(dirname "$0")/.." && pwd)
PGPORT=54329
PGDATA=/tmp/lorvavex-satelites-pg
PKGS="mono-devel libmono-system-windows-forms4.0-cil libgdiplus xvfb fonts-dejavu-core postgresql"

missing=""
for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi

PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
pg() { runuser -u postgres -- "$PGBIN/$@"; }
if ! "$PGBIN/pg_isready" -q -h 127.0.0.1 -p "$PGPORT"; then
    if [ ! -f "$PGDATA/PG_VERSION" ]; then
        mkdir -p "$PGDATA" && chown postgres "$PGDATA"
        pg initdb -D "$PGDATA" -A trust -U postgres >/dev/null
    fi
    # A cluster left in /tmp by an ended session keeps its postmaster.pid, whose PID may now be another process's.
    rm -f "$PGDATA/postmaster.pid"
    pg pg_ctl -D "$PGDATA" -l "$PGDATA/server.log" -w \
        -o "-p $PGPORT -k /tmp -c listen_addresses=127.0.0.1" start >/dev/null
fi

psql_() { PGOPTIONS="-c client_min_messages=warning" psql -h 127.0.0.1 -p "$PGPORT" -U postgres -v ON_ERROR_STOP=1 -q "$@"; }
for db in infosat contanet; do
    psql_ -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'" | grep -q 1 \
        || psql_ -d postgres -c "CREATE DATABASE $db"
done
psql_ -d infosat -f "$ROOT/001_LORVAVEXMINETRASatelitesInvertXM/sql/InfoSAT_schema.sql"
psql_ -d infosat -f "$ROOT/stubs/AccountingSystem_ESALDO.sql"
psql_ -d contanet -f "$ROOT/002_LORVAVEXMINETRASatelitesConteNET/sql/ContaNET_schema.sql"
echo "PostgreSQL ready on 127.0.0.1:$PGPORT (databases infosat, contanet)"
