#!/bin/bash
# Starts, in the background and idempotently, what the app and the tests need on this machine:
# PostgreSQL on 127.0.0.1:5433 (database "soltedex" loaded afresh from LandevikApi/seed.sql), the
# web service stand-in (LandevikApi) on 127.0.0.1:5080 and an FTP server on 127.0.0.1:21.
# Logs and process ids go to $SOLTEDEX_RUN (default /tmp/soltedex); stubs/stop.sh stops them.
set -e
cd "$(dirname "$0")"
RUN=${SOLTEDEX_RUN:-/tmp/soltedex}
mkdir -p "$RUN/ftp"
if ! ls /usr/lib/postgresql/*/bin/pg_ctl >/dev/null 2>&1 || ! /usr/bin/python3 -c 'import pyftpdlib' 2>/dev/null; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q postgresql python3-pyftpdlib
fi
PGBIN=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)
pg() { runuser -u postgres -- "$PGBIN/$@"; }

if [ ! -f "$RUN/pg/PG_VERSION" ]; then
    install -d -o postgres "$RUN/pg"
    pg initdb -D "$RUN/pg" -A trust -U postgres >"$RUN/initdb.log"
fi
if ! pg pg_ctl -D "$RUN/pg" status >/dev/null; then
    touch "$RUN/postgres.log" && chown postgres "$RUN/postgres.log"
    pg pg_ctl -D "$RUN/pg" -l "$RUN/postgres.log" -w -o "-h 127.0.0.1 -p 5433 -k /tmp" start >/dev/null
    echo "started PostgreSQL on 127.0.0.1:5433"
fi
psql() { PGOPTIONS=--client-min-messages=warning command psql -q -h 127.0.0.1 -p 5433 -v ON_ERROR_STOP=1 "$@"; }
psql -U postgres -d postgres -c "DROP DATABASE IF EXISTS soltedex WITH (FORCE)" \
    -c "DROP ROLE IF EXISTS soltedex" -c "CREATE ROLE soltedex LOGIN" -c "CREATE DATABASE soltedex OWNER soltedex"
psql -U soltedex -d soltedex -f LandevikApi/seed.sql >/dev/null
echo "loaded LandevikApi/seed.sql into database soltedex"

if ! [ -f "$RUN/api.pid" ] || ! kill -0 "$(cat "$RUN/api.pid")" 2>/dev/null; then
    dotnet build LandevikApi -v q -nologo >"$RUN/api-build.log"
    (cd LandevikApi && exec dotnet bin/Debug/net10.0/LandevikApi.dll >"$RUN/api.log" 2>&1) &
    echo $! >"$RUN/api.pid"
    for i in $(seq 60); do curl -s -o /dev/null -d key= http://127.0.0.1:5080/ && break; sleep 0.5; done
    curl -s -o /dev/null -d key= http://127.0.0.1:5080/
    echo "started the web service stand-in on http://127.0.0.1:5080/"
fi

if ! [ -f "$RUN/ftp.pid" ] || ! kill -0 "$(cat "$RUN/ftp.pid")" 2>/dev/null; then
    /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 21 -w -u soltedex -P ftp-secret -d "$RUN/ftp" >"$RUN/ftp.log" 2>&1 &
    echo $! >"$RUN/ftp.pid"
    for i in $(seq 20); do (exec 3<>/dev/tcp/127.0.0.1/21) 2>/dev/null && break; sleep 0.25; done
    echo "started the FTP server on 127.0.0.1:21 (user soltedex)"
fi
