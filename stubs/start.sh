#!/usr/bin/env bash
# Starts the program under Xvfb with the stand-ins of stubs/ (see README.md): builds the stand-in
# engines and the program (whose build lays the engines into its bundle folder, engines/), starts
# the vendor-server and model-host stand-ins on loopback, points the data folder's config at them,
# lays the stand-in models in the model host's folder (.run/model-host), for the first-run and
# local AI bootstraps to download, and runs the program under Mono.
#   SELVILOR_HOME   where the program's per-user data goes (default .run/home; remove it for a
#                   first start)
#   SELVILOR_MIC_WAV, SELVILOR_WHISPER_STUB_TEXT   what the microphone and speech stand-ins give
set -euo pipefail
cd "$(dirname "$0")/.."
repo=$PWD
port=${SELVILOR_STUB_PORT:-8787}
model_port=${SELVILOR_MODEL_PORT:-8788}

dotnet build stubs/whisper-cli -nologo -v q
dotnet build stubs/llama-server -nologo -v q
dotnet build SELVILOR.App.csproj -nologo -v q

# Mono keeps LocalApplicationData under XDG_DATA_HOME: the default data folder and the pointer to
# a chosen one live there.
export XDG_DATA_HOME=${SELVILOR_HOME:-$repo/.run/home}
export MONO_IOMAP=all
data="$XDG_DATA_HOME/GarriRa-Data"
mkdir -p "$data"
# The bundled template, as the program would copy it, with the servers' addresses pointed here.
[ -f "$data/config.yaml" ] || {
  sed "s|base_url: .*|base_url: http://127.0.0.1:$port|" config/config.template.yaml
  printf 'engine:\n  model_host: http://127.0.0.1:%s\n' "$model_port"
} > "$data/config.yaml"
# The stand-in engines never read their models; the program only checks their sizes (sparse
# files of at least the sizes DependencyBootstrap and LocalLlmModelCatalog accept).
models=$repo/.run/model-host
mkdir -p "$models"
[ -f "$models/ggml-large-v3-turbo-q8_0.bin" ] || truncate -s 800M "$models/ggml-large-v3-turbo-q8_0.bin"
[ -f "$models/gemma-3-12b-it-Q5_K_M.gguf" ] || truncate -s 8000000000 "$models/gemma-3-12b-it-Q5_K_M.gguf"

python3 stubs/vendor-server/server.py "$port" &
server=$!
python3 stubs/model-host/server.py "$models" "$model_port" &
host=$!
trap 'kill $server $host 2>/dev/null' EXIT

cd bin/Debug/net48
xvfb-run -a -s "-screen 0 1280x800x24" mono SELVILOR.exe "$@"
