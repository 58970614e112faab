# Shared by stubs/run and tests/run (source it): builds the launcher and the game stand-in and lays out an install folder.
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
launcher=$root/src/installer/bin/Debug/net48/installer.exe
game=$root/stubs/game/bin/Debug/net48/game.exe

build() { dotnet build "$root/src/installer" -nologo -v q >&2 && dotnet build "$root/stubs/game" -nologo -v q >&2; }

# install DIR VERSION: the launcher beside Game/Garrito Universe.exe (the game stand-in) and current-version.txt.
install() { mkdir -p "$1/Game" && cp "$launcher" "$1/" && cp "$game" "$1/Game/Garrito Universe.exe" && echo "$2" > "$1/current-version.txt"; }

