#!/usr/bin/env bash
# Start command of ZalneTor on this machine: runs the exe under Mono with the Windows stand-ins of
# this folder on PATH, LD_LIBRARY_PATH and LD_PRELOAD, C:\ paths mapped below the working
# directory (MONO_IOMAP), and NORREFEN_BASEURL pointing at the DRANEBEX server stand-in on
# localhost, which is started here when it is not running. Arguments go to ZalneTor unchanged.
#   DRANEBEX_SERVER_PORT   port of the server stand-in (8443)
#   DRANEBEX_SERVER_DATEN  its data folder (stubs/server/daten)
#   ZALNETOR_EXE           the exe to run (the build in src/bin/Debug/net48)
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
export PATH="$stubs/bin:$PATH"
export LD_LIBRARY_PATH="$stubs/native/build${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}"
export LD_PRELOAD="$stubs/native/build/libkernel32.so"
export MONO_IOMAP=all
port="${DRANEBEX_SERVER_PORT:-8443}"
daten="${DRANEBEX_SERVER_DATEN:-$stubs/server/daten}"
export NORREFEN_BASEURL="https://localhost:$port"

laeuft() { (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; }
if ! laeuft; then
  mkdir -p "$daten"
  nohup dotnet "$stubs/server/bin/Debug/net10.0/DranebexServer.dll" --port "$port" --daten "$daten" \
    --zertifikat "$stubs/server/zertifikat/localhost.crt" --schluessel "$stubs/server/zertifikat/localhost.key" \
    >> "$daten/server.log" 2>&1 < /dev/null &
  echo $! > "$daten/server.pid"
  for _ in $(seq 300); do laeuft && break; sleep 0.1; done
fi
# A full run restarts ZalneTor with C:\DRANEBEX\NORREFEN DRANEBEX\Updater as working directory, and
# what it starts keeps that one; a link C: there back to this folder's C: keeps one drive for all.
# No walk of ZalneTor enters it: the release clean-up walks only the release's top-level folders
# (only a release holding a folder Updater would), and the search for PfiffiX skips links.
updater="C:/DRANEBEX/NORREFEN DRANEBEX/Updater"
if [ ! -L C: ] && [ ! -e "$updater/C:" ]; then
  mkdir -p "$updater" && ln -s ../../.. "$updater/C:"
fi
exec mono "${ZALNETOR_EXE:-$stubs/../src/bin/Debug/net48/ZalneTor.exe}" "$@"
