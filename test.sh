#!/usr/bin/env bash
# Builds CasinoOL, starts it with its stand-ins, and runs the tests against it.
source "$(dirname "$0")/scripts/services.sh"
install_deps && build || exit 1
trap stop_services EXIT
start_services || exit 1
dotnet test "$ROOT/tests" -nologo
