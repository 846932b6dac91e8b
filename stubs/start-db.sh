#!/usr/bin/env bash
# Stand-in for the hospital's SQL Server: Debian's MariaDB on 127.0.0.1, started with --sql-mode=MSSQL, holding the
# HealthCare database made afresh from src/HealthCare.sql, the stored function GETDATE() and the login of the
# program's default connection string. Its data stays outside the tree. It can be run again while the server runs.
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
data=${HEALTHCARE_DATA:-/tmp/healthcare-db}
port=${HEALTHCARE_PORT:-3306}
client=(mariadb --socket="$data/mariadb.sock" -uroot)

command -v mariadbd >/dev/null || { apt-get update -q && apt-get install -y -q mariadb-server; } >/dev/null
if ! mariadb-admin --socket="$data/mariadb.sock" -uroot ping >/dev/null 2>&1; then
    [ -d "$data/mysql" ] || mariadb-install-db --user=root --datadir="$data" --auth-root-authentication-method=socket >/dev/null
    mariadbd --user=root --datadir="$data" --socket="$data/mariadb.sock" --pid-file="$data/mariadb.pid" \
        --log-error="$data/error.log" --bind-address=127.0.0.1 --port="$port" --skip-name-resolve \
        --sql-mode=MSSQL >/dev/null 2>&1 &
    for _ in $(seq 60); do
        mariadb-admin --socket="$data/mariadb.sock" -uroot ping >/dev/null 2>&1 && break
        sleep 1
    done
fi

"${client[@]}" -e "DROP DATABASE IF EXISTS HealthCare; CREATE DATABASE HealthCare CHARACTER SET utf8mb4;"
"${client[@]}" HealthCare < "$root/src/HealthCare.sql"
"${client[@]}" HealthCare -e "
    CREATE FUNCTION GETDATE() RETURNS DATETIME RETURN NOW();
    CREATE USER IF NOT EXISTS 'healthcare'@'127.0.0.1' IDENTIFIED BY 'healthcare';
    GRANT ALL ON HealthCare.* TO 'healthcare'@'127.0.0.1';"
echo "HealthCare is ready on 127.0.0.1:$port"
