# Shared by stubs/run and tests/run (source it): builds the launcher and the game stand-in, lays out an install
# folder, starts the release host stand-in (stubs/host.py) and publishes a release onto it.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
launcher=$root/src/installer/bin/Debug/net48/installer.exe
game=$root/stubs/game/bin/Debug/net48/game.exe

build() { dotnet build "$root/src/installer" -nologo -v q >&2 && dotnet build "$root/stubs/game" -nologo -v q >&2; }

# install DIR VERSION: the launcher beside Game/Garrito Universe.exe (the game stand-in) and current-version.txt.
install() { mkdir -p "$1/Game" && cp "$launcher" "$1/" && cp "$game" "$1/Game/Garrito Universe.exe" && echo "$2" > "$1/current-version.txt"; }

# start_host: a certificate for releases.launcher.example trusted by Mono alone, and the host stand-in behind http_proxy.
start_host() {
  work=$(mktemp -d); www=$work/www; mkdir -p "$www/desktop-releases"
  openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=releases.launcher.example \
    -addext subjectAltName=DNS:releases.launcher.example -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
  export XDG_CONFIG_HOME=$work/config
  cert-sync --user "$work/cert.pem" >/dev/null
  python3 "$root/stubs/host.py" "$www" "$work/cert.pem" "$work/key.pem" > "$work/port" 2>> "$work/host.log" &
  trap "kill $!" EXIT
  until [ -s "$work/port" ]; do sleep 0.1; done
  export http_proxy=http://127.0.0.1:$(cat "$work/port")
}

# publish VERSION [URL] [SHA256] [BYTES]: the game stand-in as the setup, padded to over 1,000,000 bytes, and
# desktop-releases/stable.json for it; URL, SHA256 and BYTES default to the file's own.
publish() {
  local setup=desktop-releases/Garrito-Universe-Setup-$1.exe
  cp "$game" "$www/$setup" && truncate -s 1048576 "$www/$setup"
  printf '{"windows":{"version":"%s","url":"%s","sha256":"%s","bytes":%s}}' "$1" \
    "${2:-https://releases.launcher.example/$setup}" "${3:-$(sha256sum < "$www/$setup" | cut -c1-64)}" \
    "${4:-$(stat -c %s "$www/$setup")}" > "$www/desktop-releases/stable.json"
}
