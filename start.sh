#!/usr/bin/env bash
# Builds and starts Live Translator under Mono with the stand-ins from stubs/ (README.md names them). The Whisper
# model and the voices are kept in the working folder.
set -euo pipefail
root=$(cd "$(dirname "$0")" && pwd)
dotnet build "$root/LiveTranslator.slnx" -nologo -v q

# Mono's DllImport of "whisper" finds the native library only on LD_LIBRARY_PATH.
case $(uname -m) in aarch64) rid=linux-arm64 ;; *) rid=linux-x64 ;; esac
export LD_LIBRARY_PATH="$root/src/bin/Debug/net48/runtimes/$rid${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"

port=${MYMEMORY_PORT:-8731}
mono "$root/stubs/MyMemory/bin/Debug/net48/MyMemory.exe" "$port" &
server=$!
trap 'kill $server' EXIT
export MYMEMORY_URL=http://127.0.0.1:$port

[ -f ggml-large-v3-turbo.bin ] || mono "$root/stubs/WhisperModel/bin/Debug/net48/WhisperModel.exe"
mono "$root/src/bin/Debug/net48/LiveTranslatorWin.exe"
