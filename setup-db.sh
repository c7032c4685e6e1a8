#!/usr/bin/env bash
# Installs Debian's mariadb-server and postgresql when they are missing, starts both on loopback,
# creates on each the database and user that src/appsettings.json names, and applies the schema of
# the system tables (src/Schema). Run as root; it can run again.
set -euo pipefail
cd "$(dirname "$0")"
settings=src/appsettings.json

# One key's value in an engine's connection string: setting MySql Database
setting() { sed -n "s/.*\"$1\": *\"\(.*\)\".*/\1/p" "$settings" | tr ';' '\n' | sed -n "s/^ *$2=//ip" | head -n 1; }

missing=()
[ -x /usr/sbin/mariadbd ] || missing+=(mariadb-server)
ls /usr/lib/postgresql/*/bin/postgres >/dev/null 2>&1 || missing+=(postgresql)
if [ ${#missing[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# MariaDB (Debian's configuration binds it to 127.0.0.1)
mariadb-admin ping >/dev/null 2>&1 || service mariadb start
db=$(setting MySql Database) user=$(setting MySql 'User ID') password=$(setting MySql Password)
mariadb -u root <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\` CHARACTER SET utf8mb4;
CREATE USER IF NOT EXISTS '$user'@'%' IDENTIFIED BY '$password';
GRANT ALL ON \`$db\`.* TO '$user'@'%';
SQL
mariadb -u root "$db" < src/Schema/MySql.sql

# PostgreSQL (Debian's configuration listens on localhost)
pg_lsclusters -h | grep -q online || service postgresql start
db=$(setting PgSql Database) user=$(setting PgSql Username) password=$(setting PgSql Password)
su postgres -c "psql -q -v ON_ERROR_STOP=1" <<SQL
DO \$\$ BEGIN
  IF NOT EXISTS (SELECT FROM pg_roles WHERE rolname = '$user') THEN
    CREATE ROLE "$user" LOGIN PASSWORD '$password';
  END IF;
END \$\$;
SQL
su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname = '$db'\"" | grep -q 1 \
  || su postgres -c "createdb -O '$user' '$db'"
PGPASSWORD=$password PGOPTIONS=--client-min-messages=warning psql -q -v ON_ERROR_STOP=1 -h 127.0.0.1 -U "$user" -d "$db" -f src/Schema/PgSql.sql
echo "MariaDB and PostgreSQL are ready."
