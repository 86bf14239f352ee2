#!/usr/bin/env bash
# Stand-in for the launcher's update server at https://updates.example, which is not ours to have.
# It publishes the launcher at VERSION as the README does, serves it with its release.json over HTTPS on
# 127.0.0.1:443 from stubs/release-server/ (generated, not in git) and points updates.example at this machine.
# Run as root: stubs/release-server.sh VERSION. It stays in the foreground; stop it with Ctrl+C.
set -euo pipefail
version=${1:?usage: stubs/release-server.sh VERSION}
here=$(cd "$(dirname "$0")" && pwd)
work=$here/release-server
site=$work/www/updates/launcher

rm -rf "$work/www" "$work/publish"; mkdir -p "$site"
dotnet publish "$here/../src" -r win-x64 --self-contained -p:PublishSingleFile=true \
    -p:EnableCompressionInSingleFile=true -p:Version="$version" -o "$work/publish"
exe=ZensaVan-$version.exe
cp "$work/publish/ZensaVan.exe" "$site/$exe"
printf '{ "version": "%s", "url": "%s", "sha256": "%s", "size": %s }\n' "$version" "$exe" \
    "$(sha256sum "$site/$exe" | cut -d' ' -f1)" "$(stat -c %s "$site/$exe")" > "$site/release.json"

grep -qx '127.0.0.1 updates.example' /etc/hosts || echo '127.0.0.1 updates.example' >> /etc/hosts
cd "$work"
if [ ! -f server.crt ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=ZensaVan update server stand-in CA" \
        -keyout ca.key -out ca.crt
    openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout server.key -out server.csr
    openssl x509 -req -in server.csr -CA ca.crt -CAkey ca.key -CAcreateserial -days 825 -out server.crt \
        -extfile <(printf 'subjectAltName=DNS:updates.example\nextendedKeyUsage=serverAuth\n')
fi
cp ca.crt /usr/local/share/ca-certificates/zensavan-update-server-stand-in.crt
update-ca-certificates >/dev/null

echo "Serving $site on https://updates.example (127.0.0.1:443); Ctrl+C stops it."
cd "$work/www"
exec python3 -c '
import http.server, ssl, sys
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), http.server.SimpleHTTPRequestHandler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()' "$work/server.crt" "$work/server.key"
