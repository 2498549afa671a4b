#!/bin/bash
# Builds src and serves stubs/Output as the help output on 127.0.0.1:PORT (default 8080), through
# fastcgi-mono-server4 on PORT+1 and nginx, until it gets INT or TERM.
set -e
PORT=${1:-8080}
ROOT=$(cd "$(dirname "$0")" && pwd)
SITE=$(mktemp -d)
dotnet build "$ROOT/src" -o "$SITE/bin" >&2
cp -r "$ROOT/stubs/Output/." "$SITE/"
mkdir "$SITE/Service" && cp "$ROOT/src/Service.asmx" "$SITE/Service/"
cat > "$SITE/nginx.conf" <<CONF
daemon off; master_process off; pid $SITE/nginx.pid; error_log stderr;
events {}
http {
	access_log off; client_body_temp_path $SITE/body; fastcgi_temp_path $SITE/fastcgi;
	server {
		listen 127.0.0.1:$PORT; root $SITE;
		location / { include /etc/nginx/fastcgi_params; fastcgi_param PATH_INFO ""; fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name; fastcgi_pass 127.0.0.1:$((PORT + 1)); }
	}
}
CONF
fastcgi-mono-server4 /applications=/:"$SITE" /socket=tcp:127.0.0.1:$((PORT + 1)) >&2 &
FASTCGI=$!
nginx -c "$SITE/nginx.conf" &
NGINX=$!
trap 'kill $FASTCGI $NGINX; wait; rm -rf "$SITE"; exit 0' INT TERM
echo "http://127.0.0.1:$PORT/Service/Service.asmx"
wait
