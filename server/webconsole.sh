#!/usr/bin/env bash
# Starts or stops the CALLEDOR web console on this machine, all on 127.0.0.1:
#   the SQL Server stand-in (on the port of Web.Config's connection string; a new database from db/ when
#   server/data/CALLEDOR.db does not exist), fastcgi-mono-server4 with the application at /webapp, and
#   nginx in front. Settings: WEB_PORT (default 8088), FASTCGI_PORT (default 9000).
# Usage: server/webconsole.sh start | stop      (after the build; as root, see install.sh)
set -euo pipefail
server=$(cd "$(dirname "$0")" && pwd)
root=$(dirname "$server")
data=$server/data
web_port=${WEB_PORT:-8088}
fcgi_port=${FASTCGI_PORT:-9000}
sql_port=$(grep -o 'Data Source=127.0.0.1,[0-9]*' "$server/WebUI/WebApp/Web.Config" | cut -d, -f2)

wait_port() {
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
    sleep 0.2
  done
  echo "nothing listens on 127.0.0.1:$1 (see $data/logs)" >&2
  return 1
}

stop() {
  for name in nginx fastcgi sqlserver; do
    if [ -f "$data/$name.pid" ]; then
      pid=$(cat "$data/$name.pid")
      kill "$pid" 2>/dev/null || true
      for _ in $(seq 1 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
      rm -f "$data/$name.pid"
    fi
  done
}

case "${1:-start}" in
  stop)
    stop
    echo "stopped"
    ;;
  start)
    stop
    mkdir -p "$data/logs" "$data/nginx"
    bash "$server/install.sh" > /dev/null
    nohup mono "$root/stubs/SqlServer/bin/Debug/net48/SqlServerStandIn.exe" "$sql_port" "$data/CALLEDOR.db" "$root/db" \
      > "$data/logs/sqlserver.log" 2>&1 &
    echo $! > "$data/sqlserver.pid"
    wait_port "$sql_port"
    nohup fastcgi-mono-server4 "--applications=/webapp:$server/WebUI/WebApp" "--socket=tcp:127.0.0.1:$fcgi_port" \
      > "$data/logs/fastcgi.log" 2>&1 &
    echo $! > "$data/fastcgi.pid"
    wait_port "$fcgi_port"
    cat > "$data/nginx/nginx.conf" <<CONF
pid $data/nginx.pid;
error_log $data/logs/nginx-error.log;
events {}
http {
    access_log $data/logs/nginx-access.log;
    client_body_temp_path $data/nginx/body;
    fastcgi_temp_path $data/nginx/fastcgi;
    server {
        listen 127.0.0.1:$web_port;
        location /webapp/ {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME $server/WebUI\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$fcgi_port;
        }
    }
}
CONF
    nginx -p "$data/nginx" -e "$data/logs/nginx-error.log" -c "$data/nginx/nginx.conf"
    wait_port "$web_port"
    echo "CALLEDOR web console: http://127.0.0.1:$web_port/webapp/Login.aspx"
    ;;
  *)
    echo "usage: $0 start | stop" >&2
    exit 2
    ;;
esac
