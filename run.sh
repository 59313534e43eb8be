#!/usr/bin/env bash
# Sets up what PharmaApi needs on this machine, then runs the tests (./run.sh test) or the
# program (./run.sh start). Safe to run again: it installs and starts only what is missing.
set -euo pipefail
cd "$(dirname "$0")"

DB_NAME="${PHARMA_DB:-pharmaapi}"
export TZ=UTC
export ConnectionStrings__DefaultConnection="Host=127.0.0.1;Port=5432;Database=$DB_NAME;Username=pharmaapi;Password=pharmaapi"
export MongoDb__DatabaseName="${PHARMA_MONGO_DB:-PharmaApi}"
mkdir -p .run

as_root() { if [ "$(id -u)" = 0 ]; then "$@"; else sudo "$@"; fi; }

install_missing() {
  local missing=()
  command -v pg_ctlcluster >/dev/null || missing+=(postgresql)
  command -v mosquitto >/dev/null || [ -x /usr/sbin/mosquitto ] || missing+=(mosquitto)
  command -v node >/dev/null || missing+=(nodejs npm)
  if [ ${#missing[@]} -gt 0 ]; then
    as_root apt-get update -q
    as_root env DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
  fi
}

wait_port() {
  for _ in $(seq 1 50); do
    (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "nothing answers on port $1" >&2; return 1
}

start_postgres() { # "fresh" drops the database first
  local mode=${1:-} cluster
  cluster=$(pg_lsclusters -h | head -n 1)
  if [ -z "$cluster" ]; then
    as_root pg_createcluster 15 main
    cluster=$(pg_lsclusters -h | head -n 1)
  fi
  set -- $cluster
  [ "$4" = online ] || as_root pg_ctlcluster "$1" "$2" start
  wait_port 5432
  as_root su postgres -c "psql -tAc \"SELECT 1 FROM pg_roles WHERE rolname='pharmaapi'\"" | grep -q 1 ||
    as_root su postgres -c "psql -c \"CREATE ROLE pharmaapi LOGIN CREATEDB PASSWORD 'pharmaapi'\""
  [ "$mode" = fresh ] && as_root su postgres -c "dropdb --if-exists $DB_NAME"
  as_root su postgres -c "psql -tAc \"SELECT 1 FROM pg_database WHERE datname='$DB_NAME'\"" | grep -q 1 ||
    as_root su postgres -c "createdb -O pharmaapi $DB_NAME"
}

start_background() { # name port command...
  local name=$1 port=$2; shift 2
  (echo > "/dev/tcp/127.0.0.1/$port") 2>/dev/null && return 0
  nohup "$@" > ".run/$name.log" 2>&1 &
  wait_port "$port"
}

setup() {
  install_missing
  start_postgres "${1:-}"
  [ -d stubs/mongo/node_modules ] || npm ci --prefix stubs/mongo --no-audit --no-fund
  start_background mongo 27017 node stubs/mongo/server.js
  start_background mosquitto 1883 "$(command -v mosquitto || echo /usr/sbin/mosquitto)" -p 1883
  start_background data-collection 5003 node stubs/data-collection/server.js
}

case "${1:-}" in
  test) setup fresh; dotnet test tests/PharmaApi.Tests ;;
  start) setup; dotnet run --project src --urls "${PHARMA_URLS:-http://127.0.0.1:5000}" ;;
  *) echo "usage: $0 test|start" >&2; exit 2 ;;
esac
