#!/usr/bin/env bash
# Stand-in for the update server, which can't be reached from here: lays out updater/update.json,
# updater/data/Launcher.zip (launcher.exe and update.json) and
# updater/data/updated_applications/<executable>.zip (a placeholder of the executable) in
# site/ beside this script, then serves them on 127.0.0.1.
# Usage: serve.sh [PORT [VERSION]]; VERSION replaces the one in update.json.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8000}
site=$here/site
rm -rf "$site"
mkdir -p "$site/updater/data/updated_applications" "$site/stage"
sed -E "${2:+s/(\"Version\": *)[0-9.]+/\\1$2/}" "$here/update.json" > "$site/updater/update.json"
executable=$(python3 -c 'import json,sys; print(json.load(open(sys.argv[1]))["executable"])' "$site/updater/update.json")
cd "$site/stage"
cp "$site/updater/update.json" update.json
mcs -out:launcher.exe "$here/launcher.cs" > /dev/null
python3 -m zipfile -c "$site/updater/data/Launcher.zip" launcher.exe update.json
echo "placeholder of $executable, stand-in for the application" > "$executable"
python3 -m zipfile -c "$site/updater/data/updated_applications/$executable.zip" "$executable"
cd "$here" && rm -rf "$site/stage"
echo "serving http://127.0.0.1:$port/updater/ from $site"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$site"
