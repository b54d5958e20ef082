#!/usr/bin/env bash
# setup.sh - installs the win32 stand-in once per machine (root), as Windows' own wininet.dll and
# gdi32.dll serve every program there: builds win32stub.c into /usr/local/lib and maps both DLL
# names to it for every copy of Updater.exe, wherever it lies, through Mono's per-assembly config.
set -euo pipefail

HERE="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
[ "$(id -u)" -eq 0 ] || { echo "setup.sh: run as root" >&2; exit 1; }

gcc -shared -fPIC -o /usr/local/lib/libwin32stub.so "$HERE/win32stub.c"
ldconfig
mkdir -p /etc/mono/assemblies/Updater
cp "$HERE/Updater.config" /etc/mono/assemblies/Updater/Updater.config
echo "setup.sh: win32 stand-in installed"
