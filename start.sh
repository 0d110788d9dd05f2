#!/usr/bin/env bash
# Serves the OB_ADMN site at http://127.0.0.1:PORT/ with Mono's ASP.NET (fastcgi-mono-server4) behind nginx.
# Usage: ./start.sh [PORT] [SITE_DIR]   (defaults: 8080, src/_applications/OB_ADMN). Ctrl-C or TERM stops both.
set -eu
PORT=${1:-8080}
SITE=$(cd "${2:-$(dirname "$0")/src/_applications/OB_ADMN}" && pwd)
FCGI_PORT=$(python3 -c 'import socket; s = socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')
KB=$(grep -o 'maxRequestLength="[0-9]*"' "$SITE/web.config" | grep -o '[0-9]*')
RUN=$(mktemp -d)
chmod 755 "$RUN"

cat > "$RUN/nginx.conf" <<CONF
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events {}
http {
    access_log off;
    client_max_body_size $((KB + 1024))k;
    client_body_temp_path $RUN/body;
    fastcgi_temp_path $RUN/fastcgi;
    proxy_temp_path $RUN/proxy;
    uwsgi_temp_path $RUN/uwsgi;
    scgi_temp_path $RUN/scgi;
    server {
        listen 127.0.0.1:$PORT;
        root $SITE;
        location / {
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
            fastcgi_pass 127.0.0.1:$FCGI_PORT;
        }
    }
}
CONF

fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$FCGI_PORT &
FCGI=$!
nginx -c "$RUN/nginx.conf" -g 'daemon off;' &
NGINX=$!
trap 'kill $FCGI $NGINX 2>/dev/null; wait; rm -rf "$RUN"' EXIT
trap 'exit 0' INT TERM
echo "OB_ADMN at http://127.0.0.1:$PORT/"
wait
