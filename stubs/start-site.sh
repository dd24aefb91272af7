#!/bin/bash
# Starts the SyteRel web site on this machine with the stand-ins it needs: creates the database
# if there is none, builds, assembles the site in ./site, and runs the broker stand-in on port
# 2525 (mails in ./run/mail), fastcgi-mono-server4 on 127.0.0.1:9000 and nginx on port 80.
# Running it again restarts what it started before.
set -e
cd "$(dirname "$0")/.."
ROOT=$PWD/site
RUN=$PWD/run
export MONO_IOMAP=all

service mariadb status >/dev/null 2>&1 || service mariadb start
mysql -e "USE syterel" 2>/dev/null || stubs/create-database.sh

dotnet build SyteRel.slnx -v q -nologo

mkdir -p "$RUN/mail"
for p in "$RUN"/*.pid; do
  [ -f "$p" ] || continue
  pid=$(cat "$p"); rm -f "$p"
  kill "$pid" 2>/dev/null || continue
  for i in $(seq 1 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
done

rm -rf "$ROOT"
cp -r SyteRel.Core.Web/site "$ROOT"
# the other parts' and the stand-ins' site files (mail source views, the CMS stand-in's pages)
for d in SyteRel.*/site stubs/*/site; do cp -r "$d/." "$ROOT/"; done
# the parts' settings files (Torletia/SyteRel/*.config)
for d in SyteRel.*/Torletia; do cp -r "$d" "$ROOT/"; done
mkdir -p "$ROOT/bin"
cp SyteRel.Core.Web/bin/Debug/*.dll "$ROOT/bin/"
# recipient and mail sources of the other parts, and what they need
for d in SyteRel.*/bin/Debug Torletia.*/bin/Debug; do
  for f in "$d"/*.dll; do
    case "$(basename "$f")" in Torletia.*) ;; *) [ -e "$ROOT/bin/$(basename "$f")" ] || cp "$f" "$ROOT/bin/";; esac
  done
done

setsid nohup mono stubs/Broker/bin/Debug/Broker.exe 2525 "$RUN/mail" >"$RUN/broker.log" 2>&1 &
echo $! >"$RUN/broker.pid"
setsid nohup fastcgi-mono-server4 /applications=/:"$ROOT" /socket=tcp:127.0.0.1:9000 >"$RUN/fastcgi.log" 2>&1 &
echo $! >"$RUN/fastcgi.pid"

cat >"$RUN/nginx.conf" <<CONF
user root;
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events { worker_connections 64; }
http {
  access_log $RUN/nginx-access.log;
  client_body_temp_path $RUN/client_temp; fastcgi_temp_path $RUN/fastcgi_temp;
  proxy_temp_path $RUN/proxy_temp; uwsgi_temp_path $RUN/uwsgi_temp; scgi_temp_path $RUN/scgi_temp;
  server {
    listen 127.0.0.1:80; server_name localhost; root $ROOT;
    location / {
      include /etc/nginx/fastcgi_params;
      fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_param PATH_INFO "";
      fastcgi_index Default.aspx; fastcgi_pass 127.0.0.1:9000;
    }
  }
}
CONF
nginx -c "$RUN/nginx.conf"

answers() {
  exec 3<>/dev/tcp/127.0.0.1/80 || return 1
  printf 'GET /Admin.aspx HTTP/1.0\r\nHost: localhost\r\n\r\n' >&3
  head -1 <&3 | grep -q ' 200 '
}
for i in $(seq 1 120); do
  if answers 2>/dev/null; then
    echo "SyteRel is running. Admin page: http://localhost/Admin.aspx"
    exit 0
  fi
  sleep 1
done
echo "The site did not answer; see $RUN/fastcgi.log" >&2
exit 1
