#!/usr/bin/env bash
# Starts one program of the Evriza suite from bin/ with its arguments: ./run.sh <Program.exe> [arguments...]
set -euo pipefail
programma="$(cd "$(dirname "$0")" && pwd)/bin/$1"
shift
export PATH="$(dirname "$programma")/path:$PATH"   # host programs the suite starts by name (explorer.exe)
if [ -n "${DISPLAY:-}" ]; then exec mono "$programma" "$@"; else exec xvfb-run -a mono "$programma" "$@"; fi
