#!/usr/bin/env bash
# Prepares the stand-ins of this folder (run as root, once per machine; repeating it is harmless):
# builds the native mpr.dll/kernel32 stand-ins and the DRANEBEX server stand-in, makes the
# server's localhost certificate and adds it to the trust store (Mono's too, through
# ca-certificates-mono), and seeds Windows' MachineGuid into Mono's registry from /etc/machine-id.
set -euo pipefail
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

mkdir -p "$stubs/native/build"
gcc -shared -fPIC -O2 -Wall -o "$stubs/native/build/libmpr.so" "$stubs/native/mpr.c"
gcc -shared -fPIC -O2 -Wall -o "$stubs/native/build/libkernel32.so" "$stubs/native/kernel32.c"

zert="$stubs/server/zertifikat"
if ! openssl x509 -in "$zert/localhost.crt" -noout -ext subjectAltName 2>/dev/null | grep -q spiegel.localhost; then
  mkdir -p "$zert"
  # A subject of its own per certificate, so that Mono, which finds a trusted issuer by its
  # subject, never takes one left in its store by an earlier setup for this one.
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost/O=ZalneTor stand-in $(date +%s%N)" \
    -addext "subjectAltName=DNS:localhost,DNS:spiegel.localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
    -keyout "$zert/localhost.key" -out "$zert/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$zert/localhost.crt" /usr/local/share/ca-certificates/zalnetor-stub-localhost.crt; then
  cp "$zert/localhost.crt" /usr/local/share/ca-certificates/zalnetor-stub-localhost.crt
  update-ca-certificates >/dev/null
fi

# A second name of this machine for the server's download mirror (downloads/spiegel.txt).
grep -qw spiegel.localhost /etc/hosts || echo "127.0.0.1 spiegel.localhost" >> /etc/hosts

dotnet build "$stubs/server" -nologo -v q

guid_ordner=/etc/mono/registry/LocalMachine/software/microsoft/cryptography
if ! grep -qs 'name="MachineGuid"' "$guid_ordner/values.xml"; then
  id=$(cat /etc/machine-id)
  mkdir -p "$guid_ordner"
  printf '<values>\n<value name="MachineGuid"\ntype="string">%s-%s-%s-%s-%s</value>\n</values>\n' \
    "${id:0:8}" "${id:8:4}" "${id:12:4}" "${id:16:4}" "${id:20:12}" > "$guid_ordner/values.xml"
fi
