#!/usr/bin/env bash
# Installs (where missing) and starts what the program and its tests need on this machine:
# PostgreSQL 15 on localhost:5432 with the role root/root that the default connection string names.
set -euo pipefail

as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

PGBIN=/usr/lib/postgresql/15/bin
if [ ! -x "$PGBIN/postgres" ]; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql-15 >/dev/null
fi
PGDATA=/var/tmp/mo_cross/pg
if [ ! -f "$PGDATA/PG_VERSION" ]; then
    mkdir -p "$PGDATA"
    [ "$(id -u)" = 0 ] && chown -R postgres:postgres /var/tmp/mo_cross
    echo root > /var/tmp/mo_cross/pwfile && chmod 644 /var/tmp/mo_cross/pwfile
    as_postgres "$PGBIN/initdb" -D "$PGDATA" -U root --pwfile=/var/tmp/mo_cross/pwfile -A scram-sha-256 -E UTF8 --locale=C.UTF-8 >/dev/null
fi
if ! as_postgres "$PGBIN/pg_ctl" -D "$PGDATA" status >/dev/null 2>&1; then
    as_postgres "$PGBIN/pg_ctl" -D "$PGDATA" -l "$PGDATA/server.log" -o "-p 5432 -k /tmp -c listen_addresses=localhost" -w start >/dev/null
fi
