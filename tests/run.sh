#!/usr/bin/env bash
# Builds the solution and runs every test under Mono, in a virtual X display (xvfb-run) for the window tests.
# First it starts the servers the tests use (tests/servers/*.sh), on 127.0.0.1 only; .ci/run installs them.
set -u
cd "$(dirname "$0")/.."
for servidor in tests/servers/*.sh; do [ -f "$servidor" ] && . "$servidor"; done
dotnet build Utilidades.slnx -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }
export MONO_IOMAP=all
runner=$(ls ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe)
cd tests/bin/Debug/net48
salida=$(mktemp)
xvfb-run -a mono "$runner" Tests.dll -noshadow "$@" 2>&1 | tee "$salida"
linea=$(grep -E "Total: [0-9]+" "$salida" | tail -1)
total=$(echo "$linea" | sed -E 's/.*Total: ([0-9]+).*/\1/')
errores=$(echo "$linea" | sed -E 's/.*Errors: ([0-9]+).*/\1/')
fallos=$(echo "$linea" | sed -E 's/.*Failed: ([0-9]+).*/\1/')
saltados=$(echo "$linea" | sed -E 's/.*Skipped: ([0-9]+).*/\1/')
[ -n "$linea" ] || { echo "0 passed, 1 failed"; exit 1; }
echo "$((total - fallos - saltados)) passed, $((fallos + errores)) failed"
[ "$((fallos + errores))" -eq 0 ]
