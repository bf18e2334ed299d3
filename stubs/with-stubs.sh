#!/usr/bin/env bash
# Runs a command with the stand-ins of stubs/ in place: the SQL Server stand-in (over PostgreSQL)
# started, and stubs/bin (xdg-open) first on PATH. What it started is stopped when the command ends.
set -u
here=$(cd "$(dirname "$0")" && pwd)
bash "$here/sqlserver.sh" start || exit 1
trap 'bash "$here/sqlserver.sh" stop' EXIT
PATH="$here/bin:$PATH" "$@"
