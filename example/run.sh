#!/usr/bin/env bash
# Runs the example: builds the project, starts the SQL Server stand-in (stubs/SqlServerStandIn) with
# db/schema.sql and example/sample.sql, and a local SMTP server on 127.0.0.1:2525 (Debian's
# python3-aiosmtpd, which prints what it receives), then the example; stops both at the end.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build example/Example.csproj -v q -nologo
dotnet build stubs/SqlServerStandIn/SqlServerStandIn.csproj -v q -nologo
work=$(mktemp -d)
dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll 0 db/schema.sql example/sample.sql > "$work/sql.out" &
sql=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 &
smtp=$!
trap 'kill $sql $smtp; rm -rf "$work"' EXIT
until grep -q listening "$work/sql.out"; do kill -0 $sql; sleep 0.2; done
server="127.0.0.1,$(sed 's/.*://' "$work/sql.out")"
sed "s/{DB_SERVER}/$server/" example/EINVOICENET.CONFIG > "$work/EINVOICENET.CONFIG"
MONO_IOMAP=all mono example/bin/Debug/net48/Example.exe "$server" "$work"
