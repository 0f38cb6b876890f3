#!/bin/bash
# Starts DC2886AUpdater here with ARGUMENTS, on the current DISPLAY: the update-server stand-in on
# 127.0.0.1 advertises VERSION, the exe.config's UpdateURL points at it, and Mono's registry under
# $MONO_REGISTRY_PATH holds the key of the installed D7871 software, whose Location is the updater's
# own exe (version 1.0.0). Returns the program's exit code.
# Usage: stubs/start.sh VERSION [ARGUMENTS...]
stubs=$(cd "$(dirname "$0")" && pwd)
bin=$stubs/../src/DC2886A_Updater_Software/DC2886AUpdater/bin/Debug/net48
port=${PORT:-8871}
version=$1
shift

export MONO_REGISTRY_PATH=${MONO_REGISTRY_PATH:-$bin/registry}
key="$MONO_REGISTRY_PATH/LocalMachine/software/linear technology/d7871"
mkdir -p "$key"
echo "<values><value name=\"Location\" type=\"string\">$bin/DC2886AUpdater.exe</value></values>" > "$key/values.xml"
sed -i "s#<value>.*D7871.txt</value>#<value>http://127.0.0.1:$port/software/version/D7871.txt</value>#" "$bin/DC2886AUpdater.exe.config"

served=$(mktemp -d)
"$stubs/server.sh" "$version" "$port" "$served" &
server=$!
until (echo > "/dev/tcp/127.0.0.1/$port") 2> /dev/null; do
    kill -0 $server 2> /dev/null || exit 1
    sleep 0.2
done

mono "$bin/DC2886AUpdater.exe" "$@"
code=$?
kill $server
rm -rf "$served"
exit $code
