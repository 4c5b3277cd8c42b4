#!/bin/bash
# Installs PostgreSQL when it is missing, starts it, creates the role and the databases that the
# App.config files name (privebex for example/, privebex_test for tests/) and loads db/schema.sql.
# It can run twice.
set -euo pipefail
cd "$(dirname "$0")"

if ! ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1; then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql
fi
if [ -z "$(pg_lsclusters -h)" ]; then
    pg_createcluster "$(ls /usr/lib/postgresql/*/bin/postgres | sort -V | tail -1 | cut -d/ -f5)" main
fi
pg_lsclusters -h | while read -r version cluster port status rest; do
    [ "$status" = online ] || pg_ctlcluster "$version" "$cluster" start
done

as_postgres() { runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
if [ -z "$(as_postgres -tAc "SELECT 1 FROM pg_roles WHERE rolname = 'privebex'")" ]; then
    as_postgres -c "CREATE ROLE privebex LOGIN PASSWORD 'privebex'"
fi
for database in privebex privebex_test; do
    if [ -z "$(as_postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$database'")" ]; then
        as_postgres -c "CREATE DATABASE $database OWNER privebex"
    fi
    PGPASSWORD=privebex PGOPTIONS="-c client_min_messages=warning" psql -q -v ON_ERROR_STOP=1 -h localhost -U privebex -d "$database" -f schema.sql
done
echo "PostgreSQL is up; databases privebex and privebex_test are ready"
