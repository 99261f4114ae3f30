#!/usr/bin/env bash
# Starts PostgreSQL and MariaDB on loopback and makes the test login "ubackup"/"ubackup" on both.
set -euo pipefail
PGVER=$(ls /usr/lib/postgresql | sort -n | tail -1)
if ! pg_lsclusters -h | grep -q online; then
    pg_lsclusters -h | grep -q . || pg_createcluster "$PGVER" main >/dev/null
    pg_ctlcluster "$PGVER" main start
fi
su postgres -c "psql -qtAc \"SELECT 1 FROM pg_roles WHERE rolname='ubackup'\"" | grep -q 1 \
    || su postgres -c "psql -qc \"CREATE ROLE ubackup LOGIN SUPERUSER PASSWORD 'ubackup'\""
if ! mysqladmin ping >/dev/null 2>&1; then
    (service mariadb start || service mysql start) >/dev/null
    for i in $(seq 1 30); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE USER IF NOT EXISTS 'ubackup'@'127.0.0.1' IDENTIFIED BY 'ubackup'; CREATE USER IF NOT EXISTS 'ubackup'@'localhost' IDENTIFIED BY 'ubackup';
          GRANT ALL ON *.* TO 'ubackup'@'127.0.0.1'; GRANT ALL ON *.* TO 'ubackup'@'localhost'; FLUSH PRIVILEGES;"
