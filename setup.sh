#!/usr/bin/env bash
# Readies a Debian machine for the service and its tests: installs Mono, mono-service, MariaDB and
# aiosmtpd where missing, starts MariaDB, and creates the database, user and schema that
# ConnectionString_local in src/App.config names. Safe to run again.
set -euo pipefail
cd "$(dirname "$0")"

missing=""
for p in mono-devel mono-4.0-service mariadb-server python3-aiosmtpd; do
  dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"
done
if [ -n "$missing" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $missing
fi

if ! mariadb-admin ping >/dev/null 2>&1; then
  service mariadb start
fi

conn=$(sed -n 's/.*key="ConnectionString_local" value="\([^"]*\)".*/\1/p' src/App.config)
part() { echo "$conn" | tr ';' '\n' | sed -n "s/^$1=//p"; }
db=$(part Database); user=$(part Uid); pwd=$(part Pwd)

mariadb <<SQL
CREATE DATABASE IF NOT EXISTS \`$db\`;
CREATE USER IF NOT EXISTS '$user'@'%' IDENTIFIED BY '$pwd';
CREATE USER IF NOT EXISTS '$user'@'localhost' IDENTIFIED BY '$pwd';
GRANT ALL ON \`$db\`.* TO '$user'@'%';
GRANT ALL ON \`$db\`.* TO '$user'@'localhost';
SQL
mariadb "$db" < src/schema.sql
echo "setup: MariaDB ready with database $db"
