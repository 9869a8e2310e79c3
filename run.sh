#!/bin/bash
# Builds Demo and serves it on 127.0.0.1: the mail server stand-in, fastcgi-mono-server4 and nginx.
# "./run.sh [PORT]" serves until Ctrl-C (PORT: the argument, else $PORT, else 8080).
# "./run.sh test" serves on 8080 for the tests of src/Source/Demo.Tests, runs them and stops.
set -e
cd "$(dirname "$0")"
SITE=$PWD/src/Source/Demo
RUN=/tmp/Demo
[ "$1" = test ] && PORT=8080 || PORT=${1:-${PORT:-8080}}
dotnet build "$SITE" -nologo -v q
rm -rf "$RUN/Mail" "$RUN/nginx"
mkdir -p "$RUN/nginx"
cat > "$RUN/nginx/nginx.conf" <<CONF
daemon off;
pid $RUN/nginx/nginx.pid;
error_log $RUN/nginx/error.log;
events {}
http {
	access_log off;
	client_body_temp_path $RUN/nginx;
	server {
		listen 127.0.0.1:$PORT;
		root $SITE;
		location / {
			include /etc/nginx/fastcgi_params;
			fastcgi_param PATH_INFO "";
			fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
			fastcgi_pass 127.0.0.1:$((PORT + 1));
		}
	}
}
CONF
trap 'kill $(jobs -p) 2>/dev/null; wait' EXIT
/usr/bin/python3 stubs/mailserver.py -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$RUN/Mail" &
fastcgi-mono-server4 /applications=/:"$SITE"/ /socket=tcp:127.0.0.1:$((PORT + 1)) > "$RUN/fastcgi.log" 2>&1 &
nginx -c "$RUN/nginx/nginx.conf" &
until curl -sf -o /dev/null "http://127.0.0.1:$PORT/Default.aspx"; do sleep 1; done
if [ "$1" = test ]; then
	dotnet test src/Source/Demo.Tests
else
	echo "Demo: http://127.0.0.1:$PORT/Default.aspx (Ctrl-C stops it)"
	wait
fi
