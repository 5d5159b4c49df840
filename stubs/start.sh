#!/usr/bin/env bash
# Starts the launcher on this machine with its stand-ins: nginx as the patch server
# (stubs/nginx.conf, stubs/patch-server/) and stubs/game as the game client. Debian, as root:
#   bash stubs/start.sh [game folder, default /tmp/ixbedor-game]
# The manifest is signed with a throwaway key at each start, so the launcher refuses it: only the
# vendor's key in MainForm is trusted.
set -euo pipefail
stubs=$(cd "$(dirname "$0")" && pwd)
repo=$(dirname "$stubs")
game=${1:-/tmp/ixbedor-game}
run=${TMPDIR:-/tmp}/ixbedor-stand-ins
stable=$stubs/patch-server/v2/stable

missing=()
for package in mono-complete libgdiplus xvfb xauth nginx-light ca-certificates-mono openssl; do
    dpkg -s "$package" >/dev/null 2>&1 || missing+=("$package")
done
if ((${#missing[@]})); then
    apt-get update -q
    DEBIAN_FRONTEND=noninteractive apt-get install -y -q "${missing[@]}"
fi

for host in patch.game.example game.server.example; do
    grep -qE "^127\.0\.0\.1[[:space:]].*\b$host\b" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
done

mkdir -p "$run"
if [ ! -f "$run/patch.game.example.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=patch.game.example" \
        -addext "subjectAltName=DNS:patch.game.example" \
        -keyout "$run/patch.game.example.key" -out "$run/patch.game.example.crt" 2>/dev/null
fi
cp "$run/patch.game.example.crt" /usr/local/share/ca-certificates/ixbedor-patch-stand-in.crt
update-ca-certificates >/dev/null
cert-sync --user /etc/ssl/certs/ca-certificates.crt >/dev/null

openssl ecparam -name prime256v1 -genkey -noout -out "$run/throwaway-signing.key"
openssl dgst -sha256 -sign "$run/throwaway-signing.key" -out "$stable/manifest.sig" "$stable/manifest.json"

sed -e "s#@SERVED@#$stubs/patch-server#g" -e "s#@RUN@#$run#g" "$stubs/nginx.conf" > "$run/nginx.conf"
[ -f "$run/nginx.pid" ] && nginx -c "$run/nginx.conf" -s stop 2>/dev/null && sleep 1
nginx -c "$run/nginx.conf"
trap 'nginx -c "$run/nginx.conf" -s stop' EXIT

dotnet build "$repo/IxbeDor.Launcher/IxbeDor.Launcher.csproj" -c Release -o "$game" -v quiet -nologo
cp -r "$stubs/game/." "$game/"
cd "$game"
if [ -n "${DISPLAY:-}" ]; then
    mono IxbeDor.Launcher.exe
else
    xvfb-run -a mono IxbeDor.Launcher.exe
fi
