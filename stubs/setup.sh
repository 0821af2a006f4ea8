#!/usr/bin/env bash
# Lays out DIR for a run of the self-check on this machine with the stand-ins: the CWS stand-in
# built, a self-signed keystore where AgentConfig looks for it, the registry values and the CWS
# service naming it, drivers/etc/hosts linked to /etc/hosts, and a connected card terminal.
set -euo pipefail
mkdir -p "$1"
dir=$(cd "$1" && pwd)
name=localpos.red.ralsavan.com
store=/usr/share/DaltaNia/ralsavan.p12
password=$(openssl rand -hex 12)

dotnet build "$(dirname "$0")/Cws" -o "$dir/cws"

mkdir -p "$(dirname "$store")"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=$name" -addext "subjectAltName=DNS:$name" \
    -keyout "$dir/key.pem" -out "$dir/cert.pem"
openssl pkcs12 -export -in "$dir/cert.pem" -inkey "$dir/key.pem" -passout "pass:$password" -out "$store"
rm "$dir/key.pem"

key="$dir/registry/HKEY_LOCAL_MACHINE/SOFTWARE/Ralsavan/CWS"
mkdir -p "$key" "$dir/services" "$dir/drivers/etc"
echo "$store" > "$key/KeystorePath"
echo "$password" > "$key/KeystorePassword"
echo "cd '$dir' && exec dotnet cws/Cws.dll '$store' '$password' >> cws.log 2>&1" > "$dir/services/CWS"
ln -sfn /etc/hosts "$dir/drivers/etc/hosts"
touch "$dir/terminal"
