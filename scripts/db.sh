#!/usr/bin/env bash
# Installs MariaDB from Debian's packages when missing and starts it on 127.0.0.1:3307 with
# DbConfig's defaults: database melritia (utf8mb4), user melritia with an empty password.
# Safe to run twice. MELRITIA_DB_DIR moves the data folder (default /var/lib/melritia-mysql).
set -euo pipefail
DATA=${MELRITIA_DB_DIR:-/var/lib/melritia-mysql}
SOCK=/run/mysqld/melritia.sock
if ! command -v mariadbd >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
mkdir -p /run/mysqld && chown mysql:mysql /run/mysqld
if ! mariadb -S "$SOCK" -e 'select 1' >/dev/null 2>&1; then
  if [ ! -d "$DATA/mysql" ]; then
    mkdir -p "$DATA" && chown mysql:mysql "$DATA"
    mariadb-install-db --user=mysql --datadir="$DATA" --auth-root-authentication-method=socket >/dev/null
  fi
  mariadbd --user=mysql --datadir="$DATA" --socket="$SOCK" --port=3307 --bind-address=127.0.0.1 \
    --character-set-server=utf8mb4 --collation-server=utf8mb4_unicode_ci --log-error="$DATA/error.log" \
    --pid-file=/run/mysqld/melritia.pid >/dev/null 2>&1 &
  for _ in $(seq 60); do mariadb -S "$SOCK" -e 'select 1' >/dev/null 2>&1 && break; sleep 1; done
fi
mariadb -S "$SOCK" <<'SQL'
create database if not exists melritia character set utf8mb4 collate utf8mb4_unicode_ci;
create database if not exists melritia_test character set utf8mb4 collate utf8mb4_unicode_ci;
create user if not exists 'melritia'@'127.0.0.1' identified by '';
create user if not exists 'melritia'@'localhost' identified by '';
grant all on melritia.* to 'melritia'@'127.0.0.1', 'melritia'@'localhost';
grant all on melritia_test.* to 'melritia'@'127.0.0.1', 'melritia'@'localhost';
SQL
echo "MariaDB ready on 127.0.0.1:3307"
