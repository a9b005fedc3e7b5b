#!/bin/sh
# Stand-in for the toolkit's update server: serves version.json, checksum.json and setup.exe from a folder on localhost.
# Usage: serve.sh [port=8765] [folder=/tmp/renrilio-update] [version=99.0.0.0]; the toolkit's update URL is http://localhost:<port>/
set -e
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8765}; dir=${2:-/tmp/renrilio-update}; version=${3:-99.0.0.0}
mkdir -p "$dir"
mcs -nologo -out:"$dir/setup.exe" "$here/setup.cs"
sed "s/@VERSION@/$version/g" "$here/version.json" > "$dir/version.json"
printf '{"Checksum":"%s"}\n' "$(sha256sum "$dir/setup.exe" | cut -d' ' -f1)" > "$dir/checksum.json"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$dir"
