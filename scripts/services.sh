#!/usr/bin/env bash
# Shared by start.sh and test.sh: installs what is missing, builds, loads db/ into a fresh
# MariaDB and starts the program with its stand-ins. Every process started here is recorded
# in .run/pids and ended by stop_services.
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
RUN="$ROOT/.run"

install_deps() {
  local missing=()
  command -v mono >/dev/null || missing+=(mono-complete)
  command -v fastcgi-mono-server4 >/dev/null || missing+=(mono-fastcgi-server4)
  command -v nginx >/dev/null || missing+=(nginx-light)
  command -v mariadbd >/dev/null || missing+=(mariadb-server)
  if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

build() {
  dotnet build "$ROOT/stubs/SqlServer" -c Release -v q -nologo &&
  dotnet build "$ROOT/stubs/Gateways" -c Release -v q -nologo &&
  dotnet build "$ROOT/src" -v q -nologo
}

wait_port() {
  for _ in $(seq 1 120); do
    (echo > /dev/tcp/127.0.0.1/$1) 2>/dev/null && return 0
    sleep 0.5
  done
  echo "port $1 did not open" >&2; return 1
}

run_bg() {
  local name=$1; shift
  "$@" > "$RUN/$name.log" 2>&1 &
  echo $! >> "$RUN/pids"
}

start_services() {
  stop_services
  rm -rf "$RUN"; mkdir -p "$RUN/logs"
  mariadb-install-db --no-defaults --datadir="$RUN/mariadb" --user=root > "$RUN/mariadb-install.log" 2>&1 || return 1
  run_bg mariadb mariadbd --no-defaults --datadir="$RUN/mariadb" --socket="$RUN/mariadb.sock" --port=3306 \
    --bind-address=127.0.0.1 --user=root --character-set-server=utf8mb4 --collation-server=utf8mb4_general_ci
  wait_port 3306 || return 1
  mariadb --socket="$RUN/mariadb.sock" -uroot -e "CREATE DATABASE dbo CHARACTER SET utf8mb4;
    CREATE USER casino@'%' IDENTIFIED BY 'casino'; CREATE USER casino@localhost IDENTIFIED BY 'casino';
    GRANT ALL ON *.* TO casino@'%'; GRANT ALL ON *.* TO casino@localhost;" || return 1
  for f in "$ROOT"/db/*.sql; do
    mariadb --socket="$RUN/mariadb.sock" -uroot --default-character-set=utf8mb4 dbo < "$f" || { echo "loading $f failed" >&2; return 1; }
  done
  # Settings naming files of the program (@RUN@) point into the run folder.
  mariadb --socket="$RUN/mariadb.sock" -uroot dbo -e "UPDATE AplicationParameter SET Value = REPLACE(Value, '@RUN@', '$RUN')" || return 1
  mkdir -p "$RUN/images/categories" "$RUN/images/games"
  MARIADB_CS="Server=127.0.0.1;Port=3306;User ID=casino;Password=casino;Database=dbo;AllowUserVariables=True;" \
    run_bg sqlserver dotnet "$ROOT/stubs/SqlServer/bin/Release/net10.0/SqlServer.dll"
  run_bg smtp python3 -u -m smtpd -n -c DebuggingServer 127.0.0.1:2525
  run_bg gateways dotnet "$ROOT/stubs/Gateways/bin/Release/net10.0/Gateways.dll"
  MONO_IOMAP=all run_bg fastcgi fastcgi-mono-server4 /applications=/:"$ROOT/src" /socket=tcp:127.0.0.1:9000
  sed "s|@RUN@|$RUN|g; s|@SRC@|$ROOT/src|g" "$ROOT/scripts/nginx.conf" > "$RUN/nginx.conf"
  run_bg nginx nginx -c "$RUN/nginx.conf" -p "$RUN" -g 'daemon off;'
  wait_port 1433 && wait_port 2525 && wait_port 8082 && wait_port 9000 && wait_port 8080 || return 1
  # The first request compiles Global.asax; wait until the API answers.
  for _ in $(seq 1 120); do
    curl -sf -o /dev/null -X POST -H 'Content-Type: application/json' -d '{}' http://127.0.0.1:8080/api/LandeTix/GetBalance && return 0
    sleep 1
  done
  echo "the API did not answer" >&2; return 1
}

stop_services() {
  [ -f "$RUN/pids" ] || return 0
  while read -r pid; do kill "$pid" 2>/dev/null; done < "$RUN/pids"
  sleep 1
  while read -r pid; do kill -9 "$pid" 2>/dev/null; done < "$RUN/pids"
  rm -f "$RUN/pids"
}
