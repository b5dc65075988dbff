#!/usr/bin/env bash
# Plain stand-in helper for local runs and tests, not a real certificate service:
# creates a local CA and a server certificate for localhost in <repo>/.certs/
# and trusts the CA in the OS store (needs root). Safe to run again.
set -euo pipefail
ROOT="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)"
DIR="$ROOT/.certs"
mkdir -p "$DIR" && cd "$DIR"
if [ ! -s ca.key ] || [ ! -s ca.crt ]; then
  openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out ca.key
  openssl req -x509 -key ca.key -sha256 -days 3650 -out ca.crt \
    -subj "/CN=xAi local dev CA" -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
  rm -f localhost.crt
fi
if [ ! -s localhost.key ] || [ ! -s localhost.crt ] || ! openssl x509 -checkend 86400 -noout -in localhost.crt >/dev/null; then
  openssl genpkey -quiet -algorithm RSA -pkeyopt rsa_keygen_bits:2048 -out localhost.key
  openssl req -new -key localhost.key -sha256 -out localhost.csr -subj "/CN=localhost"
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1" > localhost.ext
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -sha256 -days 825 \
    -extfile localhost.ext -out localhost.crt
  rm -f localhost.csr localhost.ext
fi
TRUSTED=/usr/local/share/ca-certificates/xai-local-dev-ca.crt
if ! cmp -s ca.crt "$TRUSTED"; then
  cp ca.crt "$TRUSTED"
  update-ca-certificates >/dev/null 2>&1
fi
echo "certs ready in $DIR (CA trusted as $TRUSTED)"
