#!/bin/sh
# Stand-in for explorer.exe, the Windows file manager (a host program) that "open folder" and "show in folder" start by name.
# Mono looks for a program started by name in the working folder and on PATH, and starts a .NET program found on PATH by its
# bare name, which fails; so this script, as bin/path/explorer.exe (run.sh and build.sh put bin/path on PATH), starts the
# generic stand-in copied to bin/explorer.exe, which records its name and arguments.
exec mono "$(dirname "$0")/../explorer.exe" "$@"
