#!/bin/bash
# Stops what stubs/start.sh started.
RUN=${SOLTEDEX_RUN:-/tmp/soltedex}
for p in api ftp; do [ -f "$RUN/$p.pid" ] && kill "$(cat "$RUN/$p.pid")" 2>/dev/null; rm -f "$RUN/$p.pid"; done
[ -f "$RUN/pg/PG_VERSION" ] && runuser -u postgres -- "$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -1)/pg_ctl" -D "$RUN/pg" -m fast stop >/dev/null 2>&1
true
