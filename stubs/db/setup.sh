#!/usr/bin/env bash
# The database for a run: PostgreSQL through unixODBC (Debian's postgresql, unixodbc,
# odbc-postgresql). Starts the server and makes the login role and the database that
# stubs/db/odbc.ini names. The role's password is vum-password, or the first argument.
#   bash stubs/db/setup.sh [PASSWORD]
set -euo pipefail
password=${1:-vum-password}
version=$(ls /usr/lib/postgresql | sort -n | tail -n 1)
pg_lsclusters -h | grep -q "^$version main .* online" || pg_ctlcluster "$version" main start
runuser -u postgres -- psql -q -v ON_ERROR_STOP=1 -v role=vum -v database=vum -v password="$password" <<'SQL'
SELECT format('CREATE ROLE %I LOGIN', :'role') WHERE NOT EXISTS (SELECT FROM pg_roles WHERE rolname = :'role')\gexec
ALTER ROLE :"role" WITH LOGIN PASSWORD :'password';
SELECT format('CREATE DATABASE %I OWNER %I', :'database', :'role') WHERE NOT EXISTS (SELECT FROM pg_database WHERE datname = :'database')\gexec
SQL
echo "PostgreSQL $version: role vum, database vum; export ODBCINI=$(cd "$(dirname "$0")" && pwd)/odbc.ini"
