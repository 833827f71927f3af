#!/usr/bin/env bash
# Starts the program on 127.0.0.1: the MongoDB and SAP Business One stand-ins, the web app under fastcgi-mono-server4,
# and nginx in front on port 8080. "./start.sh stop" stops them. Logs and data go to run/.
set -euo pipefail
cd "$(dirname "$0")"
root=$(pwd)
run="$root/run"
mkdir -p "$run/nginx"

stop() {
  for name in nginx fastcgi mongo sap; do
    if [ -f "$run/$name.pid" ]; then
      kill "$(cat "$run/$name.pid")" 2>/dev/null || true
      rm -f "$run/$name.pid"
    fi
  done
}

if [ "${1:-}" = "stop" ]; then stop; exit 0; fi
stop

for stub in stubs/*/package.json; do
  [ -d "$(dirname "$stub")/node_modules" ] || (cd "$(dirname "$stub")" && npm ci --silent)
done
dotnet build Avatax.sln -v q -nologo > "$run/build.log"

node stubs/mongo/server.js --port 27117 --seed stubs/mongo/seed.json --data "$run/mongo-data.json" > "$run/mongo.log" 2>&1 &
echo $! > "$run/mongo.pid"
node stubs/sap/server.js --port 50100 > "$run/sap.log" 2>&1 &
echo $! > "$run/sap.pid"

export MONO_IOMAP=all
fastcgi-mono-server4 /applications=/:"$root/002_AvataxWebApi/" /socket=tcp:127.0.0.1:9100 > "$run/fastcgi.log" 2>&1 &
echo $! > "$run/fastcgi.pid"

cat > "$run/nginx/nginx.conf" <<CONF
daemon off;
pid $run/nginx/nginx.pid;
error_log $run/nginx/error.log;
events {}
http {
  access_log $run/nginx/access.log;
  client_body_temp_path $run/nginx/body;
  fastcgi_temp_path $run/nginx/fastcgi;
  proxy_temp_path $run/nginx/proxy;
  uwsgi_temp_path $run/nginx/uwsgi;
  scgi_temp_path $run/nginx/scgi;
  server {
    listen 127.0.0.1:8080;
    root $root/002_AvataxWebApi;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param PATH_INFO "";
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
      fastcgi_pass 127.0.0.1:9100;
    }
  }
}
CONF
nginx -c "$run/nginx/nginx.conf" &
echo $! > "$run/nginx.pid"

# The first request starts the application (and its background jobs).
for i in $(seq 1 60); do
  if curl -s -X POST http://127.0.0.1:8080/ping | grep -q "API active"; then
    echo "Started: http://127.0.0.1:8080 (logs in run/ and 002_AvataxWebApi/logs/)"; exit 0
  fi
  sleep 1
done
echo "The application did not answer; see run/fastcgi.log and 002_AvataxWebApi/logs/avatax.log" >&2
exit 1
