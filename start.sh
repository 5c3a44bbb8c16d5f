#!/usr/bin/env bash
# Builds and starts OCTOPUS Colori with the stand-ins it talks to (README, "Starting the program").
set -euo pipefail
cd "$(dirname "$0")"
root="$PWD"

dotnet build 011_OctopusColoriUI/Colori.csproj -c Release -v quiet -nologo
stubs/start-standins.sh

# The stand-in browser answers the sign-in page and records every other page opened.
export PATH="$root/stubs/Browser:$PATH"
# Avalonia refuses Mesa's llvmpipe for GLX unless told otherwise; the monitor needs GLX.
export AVALONIA_GLX_IGNORE_RENDERER_BLACKLIST=1
# ALSA has no default device without a sound card: give it a null one.
if [ ! -e /etc/asound.conf ] && [ ! -e "$HOME/.asoundrc" ] && ! grep -qs '[0-9]' /proc/asound/cards; then
	printf 'pcm.!default { type null }\n' > "$HOME/.asoundrc"
fi

program="$root/011_OctopusColoriUI/bin/Release/net10.0/Colori.dll"
if [ -z "${DISPLAY:-}" ]; then
	exec xvfb-run -a -s "-screen 0 1920x1080x24" dotnet "$program" "$@"
fi
exec dotnet "$program" "$@"
