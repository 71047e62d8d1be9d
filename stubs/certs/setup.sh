#!/usr/bin/env bash
# Stand-in setup: a local CA and one server certificate (license.example, localhost) for the licence
# server and update feed stand-ins, trusted by this machine and by Mono, and a hosts entry that sends
# license.example to this machine. Run as root; running it again is harmless.
set -euo pipefail
out="$(cd "$(dirname "$0")" && pwd)/out"; mkdir -p "$out"; cd "$out"
[ -f ca.crt ] || openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=ScrollShot stand-in CA" 2>/dev/null
if [ ! -f server.crt ]; then
  openssl req -newkey rsa:2048 -nodes -keyout server.key -out server.csr -subj "/CN=license.example" 2>/dev/null
  printf 'subjectAltName=DNS:license.example,DNS:localhost\nbasicConstraints=CA:FALSE\nextendedKeyUsage=serverAuth\n' > server.ext
  openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -out server.crt -days 825 -extfile server.ext 2>/dev/null
fi
cp ca.crt /usr/local/share/ca-certificates/scrollshot-stand-in.crt
update-ca-certificates >/dev/null 2>&1
# Mono keeps its own store, filled from the system bundle.
cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
grep -q '[[:space:]]license\.example' /etc/hosts || echo '127.0.0.1 license.example' >> /etc/hosts
