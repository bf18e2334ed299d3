#!/usr/bin/env bash
# Stand-in for SQL Server, for running the agent on a machine without it: starts and stops the TDS
# stand-in in stubs/SqlServer and the PostgreSQL it hands its work to.
#   stubs/sqlserver.sh start   installs PostgreSQL if missing, starts it, runs setup.sql in every
#                              database, builds the stand-in and starts it on 127.0.0.1:$SQLSTUB_PORT
#   stubs/sqlserver.sh stop    stops the stand-in, and PostgreSQL too if start was what started it
# Settings: SQLSTUB_PORT (1433), SQLSTUB_PG_PORT (5432), SQLSTUB_SA_PASSWORD (ElvaRen-sa-1).
set -euo pipefail
here="$(cd "$(dirname "$0")/SqlServer" && pwd)"
port="${SQLSTUB_PORT:-1433}"
pg_port="${SQLSTUB_PG_PORT:-5432}"
pid_file="$here/sqlstub.pid"
log_file="$here/sqlstub.log"
# Present while PostgreSQL runs because start started it, so that stop leaves a running one alone.
pg_flag="$here/postgres-started"

as_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else sudo -u postgres "$@"; fi; }
running() { [ -f "$pid_file" ] && kill -0 "$(cat "$pid_file")" 2>/dev/null; }

start() {
  if ! command -v pg_ctlcluster >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq postgresql >/dev/null
  fi
  if ! pg_ctlcluster 15 main status >/dev/null 2>&1; then
    pg_ctlcluster 15 main start
    touch "$pg_flag"
  fi

  # template1 first, so that a database made later has the objects too.
  as_postgres psql -qAt -p "$pg_port" -d postgres -c \
    "SELECT datname FROM pg_database WHERE datallowconn ORDER BY datname <> 'template1'" |
    while IFS= read -r db; do
      as_postgres psql -q -p "$pg_port" -d "$db" -v sa_password="${SQLSTUB_SA_PASSWORD:-ElvaRen-sa-1}" <"$here/setup.sql"
    done

  if running; then
    echo "SQL Server stand-in already running (pid $(cat "$pid_file"))."
    return
  fi
  dotnet build "$here/SqlServerStub.csproj" -c Release -nologo -v q -clp:ErrorsOnly >"$log_file" 2>&1 ||
    { cat "$log_file" >&2; exit 1; }
  SQLSTUB_PORT="$port" SQLSTUB_PG_PORT="$pg_port" \
    nohup dotnet "$here/bin/Release/net10.0/SqlServerStub.dll" >"$log_file" 2>&1 &
  echo $! >"$pid_file"

  for _ in $(seq 100); do
    if (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; then
      echo "SQL Server stand-in listening on 127.0.0.1:$port (pid $(cat "$pid_file"))."
      return
    fi
    running || break
    sleep 0.2
  done
  echo "SQL Server stand-in did not start; see $log_file." >&2
  exit 1
}

stop() {
  if running; then
    kill "$(cat "$pid_file")"
    while running; do sleep 0.1; done
  fi
  rm -f "$pid_file"
  if [ -f "$pg_flag" ]; then
    pg_ctlcluster 15 main stop
    rm -f "$pg_flag"
  fi
}

case "${1:-}" in
  start) start ;;
  stop) stop ;;
  *) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
