#!/bin/bash
# Serves the web root at / and the stand-in servers (stubs/Servers) at /stubs/ with mono-fastcgi-server4 behind
# nginx on 127.0.0.1:$DRATEVIO_HTTP_PORT (restarting them if they run). Expects the build to be done.
set -e
source "$(dirname "$0")/env.sh"
RUN=/tmp/dratevio-web-$DRATEVIO_HTTP_PORT
mkdir -p "$RUN"
pkill -f "fastcgi-mono-server4.exe.*tcp:127.0.0.1:$DRATEVIO_FASTCGI_PORT" || true
# the new server can only listen once the old one has let the port go
for i in $(seq 20); do ss -ltn | grep -q "127.0.0.1:$DRATEVIO_FASTCGI_PORT " || break; sleep 0.5; done
[ -f "$RUN/nginx.pid" ] && kill "$(cat "$RUN/nginx.pid")" 2>/dev/null || true
nohup fastcgi-mono-server4 /applications=/:"$WEBROOT"/,/stubs:"$ROOT"/stubs/Servers/ /socket=tcp:127.0.0.1:$DRATEVIO_FASTCGI_PORT > "$RUN/fastcgi.log" 2>&1 &
cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/nginx-error.log;
events {}
http {
    access_log $RUN/nginx-access.log;
    server {
        listen 127.0.0.1:$DRATEVIO_HTTP_PORT;
        root $WEBROOT;
        location /stubs/ {
            root $ROOT;
            fastcgi_pass 127.0.0.1:$DRATEVIO_FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
        location / {
            fastcgi_pass 127.0.0.1:$DRATEVIO_FASTCGI_PORT;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF
nginx -c "$RUN/nginx.conf"
for i in $(seq 60); do
    curl -sf -o /dev/null "http://127.0.0.1:$DRATEVIO_HTTP_PORT/AvaChat.asmx" && break
    sleep 1
done
