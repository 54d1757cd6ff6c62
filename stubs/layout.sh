#!/bin/bash
# Builds src/ into DIR and lays out beside Program.dll what the launcher looks up: the stand-in
# server script, the stand-in browser and a link to the machine's node as nodejs/node.exe.
# Usage: bash stubs/layout.sh DIR
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
mkdir -p "$1"
dir=$(cd "$1" && pwd)
dotnet build "$root/src" -o "$dir" -nologo -v quiet
mkdir -p "$dir/app/server" "$dir/nodejs"
cp "$root/stubs/app/server/index.js" "$dir/app/server/index.js"
cp "$root/stubs/LORVELORBrowser.exe" "$dir/LORVELORBrowser.exe"
ln -sf "$(command -v node)" "$dir/nodejs/node.exe"
