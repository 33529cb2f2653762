#!/usr/bin/env bash
set -e
cd "$(dirname "$0")"
if ! dpkg -s mono-complete libgdiplus >/dev/null 2>&1; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete libgdiplus
fi
[ -d node_modules ] || npm ci
node_modules/.bin/azurite --silent --skipApiVersionCheck --disableTelemetry --location "$(mktemp -d)" &
azurite=$!
trap 'kill $azurite' EXIT
until (: </dev/tcp/127.0.0.1/10000 && : </dev/tcp/127.0.0.1/10001) 2>/dev/null; do sleep 1; done
dotnet build MyWallpaper.slnx
dotnet test MyWallpaper.slnx --no-build
