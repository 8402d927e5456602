#!/usr/bin/env bash
# Starts the agent on Linux: builds, starts the portal stand-in if nothing answers on its port, then
# runs the agent under Mono (in Xvfb when there is no display) with the bridges it ships, Debian's
# CalculiX solver and the explorer.exe stand-in on PATH. Extra arguments go to the agent.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build ElnoVio.Agent.slnx -v q -nologo
if ! curl -s -o /dev/null http://127.0.0.1:5080/; then
  (cd stubs/Portal && exec dotnet bin/Debug/net10.0/Portal.dll > portal.log 2>&1) &
  sleep 3
fi
export PATH="$PWD/stubs/explorer:$PATH" ELNOVIO_Agent__CalculiXPath="${ELNOVIO_Agent__CalculiXPath:-/usr/bin/ccx}"
cd src/ElnoVio.Agent.Host/bin/Debug/net48
if [ -n "${DISPLAY:-}" ]; then exec mono ElnoVio.Agent.Host.exe "$@"; else exec xvfb-run -a mono ElnoVio.Agent.Host.exe "$@"; fi
