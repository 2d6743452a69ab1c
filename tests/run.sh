#!/usr/bin/env bash
# Installs and starts MariaDB when needed, creates the test databases and user, runs the tests.
set -euo pipefail
cd "$(dirname "$0")/.."

if ! command -v mariadbd >/dev/null 2>&1 && [ ! -x /usr/sbin/mariadbd ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mariadb-server
fi

if ! mariadb -e "select 1" >/dev/null 2>&1; then
  service mariadb start
fi

mariadb -e "CREATE DATABASE IF NOT EXISTS adt; CREATE DATABASE IF NOT EXISTS adt2;
  CREATE USER IF NOT EXISTS 'adt'@'localhost' IDENTIFIED BY 'adt';
  GRANT ALL ON adt.* TO 'adt'@'localhost'; GRANT ALL ON adt2.* TO 'adt'@'localhost';"

dotnet test tests/Telvovio.Support.ScriptEngine.Tests
