#!/usr/bin/env bash
# Installs PostgreSQL 15 from Debian's packages when it is absent, starts it, (re)creates the
# kingshop database and its role, and loads the SQL Server stand-in's SQL and db/schema.sql.
set -euo pipefail
cd "$(dirname "$0")/.."
if [ ! -x /usr/lib/postgresql/15/bin/postgres ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql-15
fi
[ -d /var/lib/postgresql/15/main ] || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
as_postgres() { runuser -u postgres -- psql -v ON_ERROR_STOP=1 -q "$@"; }
as_postgres -c "DROP DATABASE IF EXISTS kingshop WITH (FORCE)"
as_postgres -c "DO \$\$BEGIN IF NOT EXISTS (SELECT 1 FROM pg_roles WHERE rolname = 'kingshop') THEN CREATE ROLE kingshop LOGIN PASSWORD 'kingshop'; END IF; END\$\$"
as_postgres -c "CREATE DATABASE kingshop OWNER kingshop"
for f in stubs/EnterpriseLibrary.Data/tsql.sql db/schema.sql; do
  PGPASSWORD=kingshop psql -h localhost -U kingshop -d kingshop -v ON_ERROR_STOP=1 -q -f "$f"
done
echo "kingshop database ready"
