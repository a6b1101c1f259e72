#!/usr/bin/env bash
# STAND-IN for the SQL Server that holds the Делта Про databases: installs PostgreSQL from Debian if missing,
# starts it, and makes (again, each run) the logins, the "master" database, the demo Делта Про database
# DeltaDemo and DeltaArchive, a database without the Delta tables. Logins: SQL login saft / saft, and the
# operating-system user (Windows authentication) through the local socket.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
fi
ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
pg_lsclusters -h | grep -q "^$ver *main" || pg_createcluster "$ver" main >/dev/null
pg_ctlcluster "$ver" main status >/dev/null 2>&1 || pg_ctlcluster "$ver" main start
for i in $(seq 30); do pg_isready -q && break; sleep 1; done

psql() { PGOPTIONS="-c client_min_messages=warning" runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 "$@"; }
os_user=$(id -un)
psql -d postgres <<SQL
DO \$\$ BEGIN
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'saft') THEN CREATE ROLE saft LOGIN PASSWORD 'saft'; END IF;
    IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = '$os_user') THEN CREATE ROLE "$os_user" LOGIN; END IF;
END \$\$;
GRANT pg_read_all_data TO saft, "$os_user";
SQL
for db in master DeltaDemo DeltaArchive; do
    psql -d postgres -tAc "SELECT 1 FROM pg_database WHERE datname = '$db'" | grep -q 1 || psql -d postgres -c "CREATE DATABASE \"$db\""
    psql -d "$db" -f "$here/common.sql"
done
psql -d master -f "$here/master.sql"
psql -d DeltaDemo -f "$here/delta-demo.sql"
psql -d DeltaArchive -f "$here/archive.sql"
echo "SQL Server stand-in: PostgreSQL $ver on 127.0.0.1:5432 with DeltaDemo and DeltaArchive."
