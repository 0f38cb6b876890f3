#!/bin/bash
# Stand-in for the D7871 update server: lays out in FOLDER the version file that advertises VERSION
# and the installer stand-in it names, then hands their HTTP to python3's http.server on 127.0.0.1.
# Usage: stubs/server.sh VERSION PORT FOLDER
stubs=$(dirname "$0")
mkdir -p "$3/software/version"
echo "D7871, http://127.0.0.1:$2/software/D7871Setup.exe, $1" > "$3/software/version/D7871.txt"
mcs -out:"$3/software/D7871Setup.exe" "$stubs/D7871Setup.cs" || exit 1
exec python3 -m http.server "$2" --bind 127.0.0.1 --directory "$3"
