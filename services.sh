#!/usr/bin/env bash
# Installs (where missing) and starts what the program and its tests need on this machine:
# PostgreSQL 15 on localhost:5432 with the role root/root that the default connection string names.
# MariaDB on 127.0.0.1:5733 (root/root) as the old MySQL server of the migration.
# The stand-in of the dictionary sites (stubs/dictsite) on localhost:5780.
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

# MariaDB: the old MySQL server the migration reads (the default `_mysql_data`).
[ -x /usr/sbin/mariadbd ] || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null; }
MYDATA=/var/tmp/mo_cross/mysql
[ -d "$MYDATA/mysql" ] || { mkdir -p "$MYDATA"; mariadb-install-db --no-defaults --user=mysql --datadir="$MYDATA" >/dev/null; }
if ! mariadb --no-defaults -h127.0.0.1 -P5733 -uroot -proot -e "select 1" >/dev/null 2>&1; then
    /usr/sbin/mariadbd --no-defaults --user=mysql --datadir="$MYDATA" --socket="$MYDATA/mysqld.sock" --bind-address=127.0.0.1 --port=5733 </dev/null >>"$MYDATA/server.log" 2>&1 &
    for _ in $(seq 30); do mariadb-admin --no-defaults -S "$MYDATA/mysqld.sock" -uroot ping >/dev/null 2>&1 && break; sleep 1; done
    mariadb --no-defaults -S "$MYDATA/mysqld.sock" -uroot -e "ALTER USER root@localhost IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('root')"
fi

# The stand-in of the dictionary sites (stubs/dictsite), in the background.
command -v python3 >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq python3 >/dev/null; }
(exec 3<>/dev/tcp/127.0.0.1/5780) 2>/dev/null || nohup python3 "$(dirname "$0")/stubs/dictsite/dictsite.py" </dev/null >/dev/null 2>&1 &
