#!/usr/bin/env bash
# Starts the program under Xvfb with the stand-ins of stubs/ (see README.md): builds the stand-in
# engines and the program (whose build lays the engines into its bundle folder, engines/), starts
# the vendor-server stand-in on loopback, points the data folder's config at it, lays a stand-in
# speech model where the program looks for it, and runs the program under Mono.
#   SELVILOR_HOME   where the program's per-user data goes (default .run/home; remove it for a
#                   first start)
#   SELVILOR_MIC_WAV, SELVILOR_WHISPER_STUB_TEXT   what the microphone and speech stand-ins give
set -euo pipefail
cd "$(dirname "$0")/.."
repo=$PWD
port=${SELVILOR_STUB_PORT:-8787}

dotnet build stubs/whisper-cli -nologo -v q
dotnet build stubs/llama-server -nologo -v q
dotnet build SELVILOR.App.csproj -nologo -v q

# Mono keeps LocalApplicationData under XDG_DATA_HOME: the default data folder and the pointer to
# a chosen one live there.
export XDG_DATA_HOME=${SELVILOR_HOME:-$repo/.run/home}
export MONO_IOMAP=all
data="$XDG_DATA_HOME/GarriRa-Data"
mkdir -p "$data/models"
# The bundled template, as the program would copy it, with the server's address pointed here.
[ -f "$data/config.yaml" ] || sed "s|base_url: .*|base_url: http://127.0.0.1:$port|" config/config.template.yaml > "$data/config.yaml"
# The speech stand-in never reads its model; the program only checks that it is there, full size.
[ -f "$data/models/ggml-large-v3-turbo-q8_0.bin" ] || truncate -s 800M "$data/models/ggml-large-v3-turbo-q8_0.bin"

python3 stubs/vendor-server/server.py "$port" &
server=$!
trap 'kill $server 2>/dev/null' EXIT

cd bin/Debug/net48
xvfb-run -a -s "-screen 0 1280x800x24" mono SELVILOR.exe "$@"
