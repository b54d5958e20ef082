#!/usr/bin/env bash
# setup.sh - one-time (idempotent) setup for the vendor server stand-in (vendor_server.py):
# root folder, throwaway CA + server certificate for all vendor host names, /etc/hosts entries,
# and system/Mono trust for the CA. Run as root. Root folder: $1, else $VENDOR_STANDIN_ROOT,
# else /tmp/vendor-standin.
set -euo pipefail

ROOT="${1:-${VENDOR_STANDIN_ROOT:-/tmp/vendor-standin}}"
NAMES=(login.product.example login.qa.product.example install.vendor.example install.qa.vendor.example
       install.product.example install.qa.product.example login.legacy.example login.legacyqa.example
       www.product.example)

[ "$(id -u)" -eq 0 ] || { echo "setup.sh: run as root" >&2; exit 1; }
mkdir -p "$ROOT/packages"
cd "$ROOT"

# CA and server certificate (reused when both already exist).
if [ -s ca.crt ] && [ -s ca.key ] && [ -s server.crt ] && [ -s server.key ]; then
    echo "setup.sh: reusing certificates in $ROOT"
else
    echo "setup.sh: creating CA and server certificate in $ROOT"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -sha256 \
        -keyout ca.key -out ca.crt -subj "/CN=Vendor Stand-in Test CA" \
        -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
    openssl req -newkey rsa:2048 -nodes -sha256 -keyout server.key -out server.csr \
        -subj "/CN=${NAMES[0]}" 2>/dev/null
    {
        echo "basicConstraints=CA:FALSE"
        echo "keyUsage=critical,digitalSignature,keyEncipherment"
        echo "extendedKeyUsage=serverAuth"
        echo "subjectAltName=$(printf 'DNS:%s,' "${NAMES[@]}" | sed 's/,$//')"
    } > server.ext
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
        -extfile server.ext -out server.crt 2>/dev/null
    rm -f server.csr
    chmod 600 ca.key server.key
fi

# Host names -> this machine (one marked line, added once).
if ! grep -q '# vendor-standin$' /etc/hosts; then
    echo "127.0.0.1 ${NAMES[*]} # vendor-standin" >> /etc/hosts
fi

# Trust the CA system-wide and in Mono.
DEST=/usr/local/share/ca-certificates/vendor-standin-ca.crt
if ! cmp -s ca.crt "$DEST"; then
    mkdir -p "$(dirname "$DEST")"
    cp ca.crt "$DEST"
    update-ca-certificates >/dev/null 2>&1 || update-ca-certificates
fi
if command -v cert-sync >/dev/null; then
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true
fi
echo "setup.sh: done (root $ROOT)"
