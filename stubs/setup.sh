#!/usr/bin/env bash
# Makes, where they are missing, the stand-in's server certificate for 127.0.0.1 and a client certificate
# in stubs/certs/, has Mono trust the server's, and puts the client's with its key in the user's My store.
set -euo pipefail
cd "$(dirname "$0")"
password=standin
mkdir -p certs
cd certs
certificate()
{
  [ -f "$1.pfx" ] && return
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -keyout "$1.key" -out "$1.crt" -subj "/CN=$2" "${@:3}"
  # Mono reads no PFX that OpenSSL 3 makes with its defaults.
  openssl pkcs12 -export -in "$1.crt" -inkey "$1.key" -out "$1.pfx" -passout "pass:$password" \
    -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
}
# A subject of its own each time: Mono's TLS store names a certificate by the hash of its subject, and
# cert-sync loses a new certificate whose subject an older one shares.
certificate server "127.0.0.1/OU=$(date +%s)" -addext "subjectAltName=DNS:127.0.0.1,DNS:localhost"
certificate client AadUtilities.Client
cert-sync --user server.crt
certmgr -add -c My client.crt
certmgr -importKey -c -p "$password" My client.pfx
