#!/usr/bin/env bash
# Installs (if missing) and starts MariaDB and PostgreSQL on 127.0.0.1, then creates the test
# user and a test database with a few rows in each. Safe to run more than once. Run as root.
# The database backup tests read the same values (SYTETOR_TEST_DB_* variables, these defaults).
set -euo pipefail

DB_USER="${SYTETOR_TEST_DB_USER:-sytetor_test}"
DB_PASSWORD="${SYTETOR_TEST_DB_PASSWORD:-sytetor_test_pw}"
DB_NAME="${SYTETOR_TEST_DB_NAME:-sytetor_test_db}"

need=()
command -v mariadbd >/dev/null || need+=(mariadb-server)
command -v mysqldump >/dev/null || need+=(mariadb-client)
command -v pg_ctlcluster >/dev/null || need+=(postgresql)
command -v pg_dump >/dev/null || need+=(postgresql-client)
if [ ${#need[@]} -gt 0 ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi

# MariaDB on 127.0.0.1:3306
if ! mysqladmin ping --silent >/dev/null 2>&1; then
  service mariadb start >/dev/null
fi
for _ in $(seq 30); do mysqladmin ping --silent >/dev/null 2>&1 && break; sleep 1; done
mysql -uroot <<SQL
CREATE USER IF NOT EXISTS '${DB_USER}'@'localhost' IDENTIFIED BY '${DB_PASSWORD}';
CREATE USER IF NOT EXISTS '${DB_USER}'@'127.0.0.1' IDENTIFIED BY '${DB_PASSWORD}';
CREATE DATABASE IF NOT EXISTS \`${DB_NAME}\`;
GRANT ALL PRIVILEGES ON *.* TO '${DB_USER}'@'localhost';
GRANT ALL PRIVILEGES ON *.* TO '${DB_USER}'@'127.0.0.1';
FLUSH PRIVILEGES;
CREATE TABLE IF NOT EXISTS \`${DB_NAME}\`.customers (id INT PRIMARY KEY, name VARCHAR(100));
INSERT IGNORE INTO \`${DB_NAME}\`.customers VALUES (1, 'Ada Lovelace'), (2, 'Alan Turing'), (3, 'Grace Hopper');
SQL

# PostgreSQL on 127.0.0.1:5432
if ! pg_lsclusters -h | awk '{print $4}' | grep -q online; then
  service postgresql start >/dev/null
fi
for _ in $(seq 30); do su postgres -c "psql -qtAc 'select 1'" >/dev/null 2>&1 && break; sleep 1; done
psql_root() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtA $*"; }
if [ -z "$(psql_root "-c \"SELECT 1 FROM pg_roles WHERE rolname='${DB_USER}'\"")" ]; then
  psql_root "-c \"CREATE ROLE ${DB_USER} LOGIN SUPERUSER PASSWORD '${DB_PASSWORD}'\""
fi
if [ -z "$(psql_root "-c \"SELECT 1 FROM pg_database WHERE datname='${DB_NAME}'\"")" ]; then
  psql_root "-c \"CREATE DATABASE ${DB_NAME} OWNER ${DB_USER}\""
fi
PGPASSWORD="${DB_PASSWORD}" psql -h 127.0.0.1 -U "${DB_USER}" -d "${DB_NAME}" -v ON_ERROR_STOP=1 -q <<SQL
SET client_min_messages = warning;
CREATE TABLE IF NOT EXISTS customers (id INT PRIMARY KEY, name VARCHAR(100));
INSERT INTO customers VALUES (1, 'Ada Lovelace'), (2, 'Alan Turing'), (3, 'Grace Hopper') ON CONFLICT (id) DO NOTHING;
SQL
echo "databases ready: MariaDB and PostgreSQL on 127.0.0.1, user ${DB_USER}, database ${DB_NAME}"
