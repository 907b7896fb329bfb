#!/usr/bin/env bash
# Starts what the service needs on this machine (the SQL Server stand-in with a VerbaPad database
# made from the schema, the update service stand-in) and the host, until stopped.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build host/VerbaPadHost.csproj -nologo -v q -clp:ErrorsOnly
mkdir -p data
load=()
[ -f data/VerbaPad.db ] || load=(--load VerbaPad db/VerbaPad.sql)
python3 stubs/sqlserver/server.py --host 127.0.0.1 --port 1433 --data data "${load[@]}" &
pids=($!)
python3 stubs/wsactualizacoes/server.py --host 127.0.0.1 --port 8734 &
pids+=($!)
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
mono host/bin/Debug/net48/VerbaPadHost.exe
