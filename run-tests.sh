#!/usr/bin/env bash
# Builds the service, the host and the tests, starts the stand-ins (SQL Server, update service)
# on free loopback ports, runs the tests under Mono and stops the stand-ins.
set -euo pipefail
cd "$(dirname "$0")"

dotnet build tests/VerbaPadService.Tests/VerbaPadService.Tests.csproj -nologo -v q -clp:ErrorsOnly

work=$(mktemp -d)
pids=()
cleanup() { kill "${pids[@]}" 2>/dev/null || true; rm -rf "$work"; }
trap cleanup EXIT

# Starts a stand-in that prints "PORT <n>" first and echoes that port.
start() {
    local out="$work/$1.out"; shift
    "$@" > "$out" 2> "$out.err" &
    pids+=($!)
    for _ in $(seq 100); do
        if grep -q '^PORT ' "$out"; then awk '/^PORT /{print $2; exit}' "$out"; return; fi
        sleep 0.1
    done
    cat "$out.err" >&2; echo "stand-in did not start: $*" >&2; exit 1
}

sqlport=$(start sql python3 stubs/sqlserver/server.py --host 127.0.0.1 --port 0 --data "$work")
wsport=$(start ws python3 stubs/wsactualizacoes/server.py --host 127.0.0.1 --port 0)
export VERBAPAD_SQLSERVER="127.0.0.1,$sqlport"
export VERBAPAD_WSACTUALIZACOES="http://127.0.0.1:$wsport/WSActualizacoes.asmx"
export VERBAPAD_SCHEMA="$PWD/db/VerbaPad.sql"

packages=$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')
status=0
mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" \
    tests/VerbaPadService.Tests/bin/Debug/net48/VerbaPadService.Tests.dll -parallel none -noshadow \
    | tee "$work/xunit.txt" || status=$?
awk -F'[:,] *' '/Total: /{print $2-$4-$6-$8 " passed, " $4+$6 " failed, " $8 " skipped"}' "$work/xunit.txt" | tail -1
exit $status
