#!/usr/bin/env bash
# Starts MariaDB, loads db/pos.sql, builds the site and serves it at http://127.0.0.1:8080/
set -e
cd "$(dirname "$0")"
site="$PWD/src/pos-20140210"
if ! mysqladmin ping >/dev/null 2>&1; then
  mysqld_safe --user=mysql >/tmp/pos-mysqld.log 2>&1 &
  for i in $(seq 60); do mysqladmin ping >/dev/null 2>&1 && break; sleep 1; done
fi
mysql -e "CREATE DATABASE IF NOT EXISTS pos CHARACTER SET utf8mb4;
  CREATE USER IF NOT EXISTS 'pos'@'localhost' IDENTIFIED BY 'pos';
  CREATE USER IF NOT EXISTS 'pos'@'127.0.0.1' IDENTIFIED BY 'pos';
  GRANT ALL ON pos.* TO 'pos'@'localhost';
  GRANT ALL ON pos.* TO 'pos'@'127.0.0.1';"
mysql pos < db/pos.sql
dotnet build src/pos.csproj -nologo -v q
pkill -f fastcgi-mono-server4 || true
[ -f /tmp/pos-nginx.pid ] && kill "$(cat /tmp/pos-nginx.pid)" 2>/dev/null || true
nohup fastcgi-mono-server4 /applications=/:"$site" /socket=tcp:127.0.0.1:9000 >/tmp/pos-fastcgi.log 2>&1 &
sleep 1
nginx -p "$PWD/" -c "$PWD/nginx.conf"
for i in $(seq 120); do
  curl -sf -o /dev/null "http://127.0.0.1:8080/Inventory/DataXML/DailyStockDataXML.aspx?action=getCountDate&langId=2" && { echo "site ready at http://127.0.0.1:8080/"; exit 0; }
  sleep 1
done
echo "site did not answer; see /tmp/pos-fastcgi.log and /tmp/pos-nginx-error.log" >&2
exit 1
