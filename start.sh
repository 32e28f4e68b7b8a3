#!/usr/bin/env bash
# Builds CasinoOL and starts it with its stand-ins; the API answers on http://127.0.0.1:8080/api/LandeTix/...
# Ctrl-C ends everything it started.
source "$(dirname "$0")/scripts/services.sh"
install_deps && build || exit 1
trap stop_services EXIT
start_services || exit 1
echo "CasinoOL en http://127.0.0.1:8080/api/LandeTix/ (Ctrl-C para terminar)"
wait
