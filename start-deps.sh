#!/bin/bash
# Starts what the service and the tests need: PostgreSQL (with the elridor database, made from
# db/schema.sql the first time), the bank API and SMS gateway stand-ins from stubs/, and an SMTP
# server (Debian's aiosmtpd) whose mails land as files in .run/mail/new. Run as root.
set -euo pipefail
cd "$(dirname "$0")"
RUN="$PWD/.run"
mkdir -p "$RUN"

service postgresql start >/dev/null
for i in $(seq 50); do su postgres -c "pg_isready -q -h 127.0.0.1" && break; sleep 0.2; done
psql_admin() { su postgres -c "psql -v ON_ERROR_STOP=1 -qtAc \"$1\""; }
if [ -z "$(psql_admin "SELECT 1 FROM pg_roles WHERE rolname = 'elridor'")" ]; then
    psql_admin "CREATE ROLE elridor LOGIN PASSWORD 'elridor'"
fi
if [ -z "$(psql_admin "SELECT 1 FROM pg_database WHERE datname = 'elridor'")" ]; then
    psql_admin "CREATE DATABASE elridor OWNER elridor"
    PGPASSWORD=elridor PGOPTIONS="-c client_min_messages=warning" psql -v ON_ERROR_STOP=1 -q -h 127.0.0.1 -U elridor -d elridor -f db/schema.sql
fi

# The credentials are those of the utilities and sms_config rows in db/schema.sql.
start() {
    local name=$1 port=$2; shift 2
    if [ -f "$RUN/$name.pid" ]; then kill "$(cat "$RUN/$name.pid")" 2>/dev/null || true; fi
    for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null || break; sleep 0.2; done
    if (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null; then echo "port $port is taken by another program" >&2; exit 1; fi
    nohup "$@" >"$RUN/$name.log" 2>&1 &
    echo $! >"$RUN/$name.pid"
    for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && return; sleep 0.2; done
    echo "$name did not start, see $RUN/$name.log" >&2
    exit 1
}
start bank 8081 /usr/bin/python3 stubs/bank_api.py 8081 elridor-client elridor-secret elridor elridor-pass
start sms 8082 /usr/bin/python3 stubs/sms_gateway.py 8082 elridor sms-pass "$RUN/sms_outbox.txt"
if [ -f "$RUN/smtp.pid" ]; then kill "$(cat "$RUN/smtp.pid")" 2>/dev/null || true; fi
rm -rf "$RUN/mail"
start smtp 2525 /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/mail"
echo "PostgreSQL, bank API (8081), SMS gateway (8082) and SMTP (2525) are up"
