#!/usr/bin/env bash
# Stand-ins for GeoCampus's outside servers, on 127.0.0.1:
#   5432  PostgreSQL     (Supabase's database: role/database geocampus, tables of src/DBs/supabase.sql)
#   8089  static HTTP    (Supabase's file storage, over SUPABASE_STORAGE_DIR)
#   2525  SMTP sink      (the e-mail provider, stubs/smtpsink.py: one .eml per message in GEOCAMPUS_MAIL_DIR)
#   5005  OSRM stand-in  (the routing server, stubs/router.py)
# Starts what is not running yet (installs the missing Debian packages first), then prints the settings.
#   . stubs/services.sh      -> the settings are exported in the current shell
#   bash stubs/services.sh   -> prints them as "export ..." lines
# Logs: /tmp/geocampus/*.log. Runs as root on Debian 12, with or without systemd.

geocampus_wait_port() {  # port name log
    local i
    for i in $(seq 1 60); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.5
    done
    echo "services.sh: $2 does not answer on 127.0.0.1:$1 (see $3)" >&2
    return 1
}

geocampus_port_open() {
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null
}

geocampus_start_bg() {  # port name log command...
    local port=$1 name=$2 log=$3
    shift 3
    if geocampus_port_open "$port"; then
        echo "services.sh: $name already running on 127.0.0.1:$port" >&2
        return 0
    fi
    echo "services.sh: starting $name on 127.0.0.1:$port" >&2
    ( setsid nohup "$@" >>"$log" 2>&1 </dev/null & )
    geocampus_wait_port "$port" "$name" "$log"
}

geocampus_services() {
    local here root run pkgs ver cluster sql tables
    here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
    root=$(dirname "$here")
    run=/tmp/geocampus

    export SUPABASE_DB="Host=127.0.0.1;Port=5432;Username=geocampus;Password=geocampus;Database=geocampus"
    export SUPABASE_STORAGE_DIR="$run/storage"
    export SUPABASE_STORAGE_URL="http://127.0.0.1:8089"
    export GEOCAMPUS_SMTP_HOST=127.0.0.1
    export GEOCAMPUS_SMTP_PORT=2525
    export GEOCAMPUS_MAIL_DIR="$run/mail"
    export GEOCAMPUS_ROUTER_URL="http://127.0.0.1:5005"
    mkdir -p "$run" "$SUPABASE_STORAGE_DIR/photos" "$GEOCAMPUS_MAIL_DIR"

    # Paquets Debian manquants (installés une seule fois).
    pkgs=""
    command -v pg_ctlcluster >/dev/null 2>&1 || pkgs="$pkgs postgresql"
    command -v psql >/dev/null 2>&1 || pkgs="$pkgs postgresql-client"
    command -v python3 >/dev/null 2>&1 || pkgs="$pkgs python3"
    command -v setsid >/dev/null 2>&1 || pkgs="$pkgs util-linux"
    if [ -n "$pkgs" ]; then
        echo "services.sh: installing$pkgs" >&2
        { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $pkgs; } >>"$run/apt.log" 2>&1 \
            || { echo "services.sh: apt-get failed (see $run/apt.log)" >&2; return 1; }
    fi

    # PostgreSQL : the cluster on port 5432 (created if there is none), started with pg_ctlcluster.
    if geocampus_port_open 5432; then
        echo "services.sh: PostgreSQL already running on 127.0.0.1:5432" >&2
    else
        read -r ver cluster < <(pg_lsclusters -h | awk '$3 == 5432 { print $1, $2; exit }') || true
        if [ -z "$cluster" ]; then
            ver=$(ls /usr/lib/postgresql | sort -V | tail -n 1)
            cluster=geocampus
            echo "services.sh: creating PostgreSQL cluster $ver/$cluster" >&2
            pg_createcluster "$ver" "$cluster" --port 5432 >>"$run/postgresql.log" 2>&1 \
                || { echo "services.sh: pg_createcluster failed (see $run/postgresql.log)" >&2; return 1; }
        fi
        echo "services.sh: starting PostgreSQL $ver/$cluster on 127.0.0.1:5432" >&2
        pg_ctlcluster "$ver" "$cluster" start >>"$run/postgresql.log" 2>&1
        geocampus_wait_port 5432 PostgreSQL "$run/postgresql.log and /var/log/postgresql/" || return 1
    fi

    # Rôle et base geocampus, puis le schéma s'il n'est pas encore là (a rerun keeps the data).
    (cd / && runuser -u postgres -- psql -p 5432 -qtAc "SELECT 1 FROM pg_roles WHERE rolname = 'geocampus'" | grep -q 1) \
        || (cd / && runuser -u postgres -- psql -p 5432 -qc "CREATE ROLE geocampus LOGIN PASSWORD 'geocampus'") \
        || return 1
    (cd / && runuser -u postgres -- psql -p 5432 -qtAc "SELECT 1 FROM pg_database WHERE datname = 'geocampus'" | grep -q 1) \
        || (cd / && runuser -u postgres -- createdb -p 5432 -O geocampus geocampus) \
        || return 1
    sql="$root/src/DBs/supabase.sql"
    tables=$(PGPASSWORD=geocampus psql -h 127.0.0.1 -p 5432 -U geocampus -d geocampus -qtAc \
        "SELECT count(*) FROM pg_tables WHERE schemaname = 'public' AND tablename IN ('positiongeo', 'photodestination',
         'typedesurface', 'typecompte', 'surface', 'infrastructure', 'salle', 'compte', 'demande', 'traitement')") \
        || return 1
    if [ "$tables" != 10 ]; then
        echo "services.sh: applying $sql" >&2
        PGPASSWORD=geocampus psql -h 127.0.0.1 -p 5432 -U geocampus -d geocampus -q -v ON_ERROR_STOP=1 \
            -f "$sql" >>"$run/postgresql.log" 2>&1 \
            || { echo "services.sh: $sql failed (see $run/postgresql.log)" >&2; return 1; }
    fi

    geocampus_start_bg 8089 "storage HTTP server" "$run/storage.log" \
        python3 -m http.server 8089 --bind 127.0.0.1 --directory "$SUPABASE_STORAGE_DIR" || return 1
    geocampus_start_bg 2525 "SMTP sink" "$run/smtp.log" \
        env GEOCAMPUS_MAIL_DIR="$GEOCAMPUS_MAIL_DIR" python3 "$here/smtpsink.py" 2525 || return 1
    geocampus_start_bg 5005 "OSRM stand-in" "$run/router.log" python3 "$here/router.py" 5005 || return 1

    local v
    for v in SUPABASE_DB SUPABASE_STORAGE_DIR SUPABASE_STORAGE_URL GEOCAMPUS_SMTP_HOST GEOCAMPUS_SMTP_PORT \
             GEOCAMPUS_MAIL_DIR GEOCAMPUS_ROUTER_URL; do
        printf "export %s='%s'\n" "$v" "${!v}"
    done
}

geocampus_rc=0
geocampus_services || geocampus_rc=$?
unset -f geocampus_services geocampus_start_bg geocampus_port_open geocampus_wait_port
if [ "${BASH_SOURCE[0]}" != "$0" ]; then
    eval "unset geocampus_rc; return $geocampus_rc"
fi
exit "$geocampus_rc"
