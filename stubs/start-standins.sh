#!/usr/bin/env bash
# Starts the stand-ins for the Colori server and the sign-in authority, with a trusted localhost certificate; idempotent.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
export COLORI_STANDIN_DIR="${COLORI_STANDIN_DIR:-/tmp/colori-standins}"
state="$COLORI_STANDIN_DIR"
sudo=; [ "$(id -u)" = 0 ] || sudo=sudo
mkdir -p "$state/tls"
if [ ! -s "$state/tls/localhost.crt" ]; then
	openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj /CN=localhost -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
		-keyout "$state/tls/localhost.key" -out "$state/tls/localhost.crt" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/colori-standin.crt
if ! cmp -s "$state/tls/localhost.crt" "$trusted"; then
	$sudo cp "$state/tls/localhost.crt" "$trusted"
	$sudo update-ca-certificates >/dev/null 2>&1
fi

start() { # name, port, script
	if [ -s "$state/$1.pid" ] && kill -0 "$(cat "$state/$1.pid")" 2>/dev/null; then return; fi
	nohup python3 "$here/$3" "$2" >>"$state/$1.log" 2>&1 </dev/null &
	echo $! >"$state/$1.pid"
	for _ in $(seq 100); do
		(exec 3<>"/dev/tcp/127.0.0.1/$2") 2>/dev/null && return
		kill -0 "$(cat "$state/$1.pid")" 2>/dev/null || break
		sleep 0.1
	done
	echo "$1 stand-in did not start; see $state/$1.log" >&2
	exit 1
}
start server "${COLORI_SERVER_PORT:-18765}" ColoriServer/server.py
start authority "${COLORI_AUTHORITY_PORT:-18766}" SignInAuthority/authority.py
