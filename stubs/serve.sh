#!/usr/bin/env bash
# Stand-in for the publisher's servers (server list, patch list, client package, launcher release
# and changelog): the static files of stubs/site served on localhost:8080. Stop it with Ctrl+C.
set -euo pipefail
site="$(cd "$(dirname "$0")/site" && pwd)"
cd "$site/omega"
rm -f client.zip
python3 -m zipfile -c client.zip OmegaClient data
cd "$site"
exec python3 -m http.server 8080 --bind 127.0.0.1
