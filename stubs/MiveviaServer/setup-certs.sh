#!/usr/bin/env bash
# Stand-in for the Mivevia web API and IEX price API (they cannot be had here): makes the HTTPS certificate
# the stand-in server (which computes its answers from data.json) serves on localhost, and makes this machine trust it.
# Creates certs/ca.{crt,key} and certs/localhost.{crt,key} unless present, installs the CA as
# /usr/local/share/ca-certificates/mivevia-standin-ca.crt and runs update-ca-certificates (which also
# syncs Mono's store when ca-certificates-mono is installed). Idempotent; run as root (or with sudo at hand).
# Each CA gets its own name: Mono finds the issuer in its store by name, and an older CA of the same name would be taken.
set -euo pipefail
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/certs"
mkdir -p "$dir"
cd "$dir"

if [[ ! -s ca.crt || ! -s ca.key ]]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout ca.key -out ca.crt -subj "/CN=Mivevia stand-in local CA $(date +%s%N)" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f localhost.crt localhost.key
fi

if [[ ! -s localhost.crt || ! -s localhost.key ]]; then
  openssl req -newkey rsa:2048 -nodes -sha256 -keyout localhost.key -out localhost.csr -subj "/CN=localhost" 2>/dev/null
  printf '%s\n' "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" \
    "extendedKeyUsage=serverAuth" "subjectAltName=DNS:localhost,IP:127.0.0.1" > localhost.ext
  openssl x509 -req -in localhost.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -sha256 \
    -extfile localhost.ext -out localhost.crt 2>/dev/null
  rm -f localhost.csr localhost.ext
fi
chmod 600 ca.key localhost.key

target=/usr/local/share/ca-certificates/mivevia-standin-ca.crt
sudo=""
[[ $(id -u) -ne 0 ]] && sudo="sudo"
if ! cmp -s ca.crt "$target"; then
  $sudo install -m 644 ca.crt "$target"
  $sudo update-ca-certificates >/dev/null
  echo "Installed the stand-in CA as $target"
fi
echo "Certificate for localhost: $dir/localhost.crt (key $dir/localhost.key)"
