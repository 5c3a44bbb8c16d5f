#!/usr/bin/env bash
# Stops the stand-ins started by start-standins.sh; idempotent.
state="${COLORI_STANDIN_DIR:-/tmp/colori-standins}"
for name in server authority; do
	pid="$(cat "$state/$name.pid" 2>/dev/null)" || continue
	if kill -0 "$pid" 2>/dev/null && grep -q "\.py" "/proc/$pid/cmdline" 2>/dev/null; then
		kill "$pid"
		for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
	fi
	rm -f "$state/$name.pid"
done
