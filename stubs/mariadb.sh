#!/usr/bin/env bash
# Stand-in for the RTMS vendor's database: installs MariaDB from Debian's packages when it is
# missing, starts it when it is not running, and loads stubs/rivercomm.sql.
# "stubs/mariadb.sh stop" stops it again.
set -e
cd "$(dirname "$0")"
sudo=$([ "$(id -u)" = 0 ] || echo sudo)
if [ "$1" = stop ]; then
  $sudo mysqladmin -uroot shutdown
  exit
fi
if ! command -v mariadbd >/dev/null; then
  $sudo apt-get update -qq
  $sudo env DEBIAN_FRONTEND=noninteractive apt-get install -y -qq mariadb-server >/dev/null
fi
if ! $sudo mysqladmin -uroot ping >/dev/null 2>&1; then
  $sudo mkdir -p /run/mysqld
  $sudo chown mysql:mysql /run/mysqld
  $sudo sh -c 'mysqld_safe >/dev/null 2>&1 &'
  for _ in $(seq 60); do
    $sudo mysqladmin -uroot ping >/dev/null 2>&1 && break
    sleep 1
  done
fi
$sudo mysql -uroot < rivercomm.sql
