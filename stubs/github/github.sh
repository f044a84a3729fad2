#!/usr/bin/env bash
# Stand-in for GitHub (gist.githubusercontent.com, api.github.com, github.com), which this machine
# can't reach, for the browser's update job. It serves one folder over https on 127.0.0.1 with
# Debian's nginx: the update manifest (version.json), the latest release's JSON and the update
# package, a zip of the current build output offered as a newer version.
#
#   stubs/github/github.sh                 set up and start (as root: it trusts a local CA and
#                                          adds /etc/hosts lines)
#   stubs/github/github.sh --wrong-sha256  the same, with a manifest whose sha256 does not match
#   stubs/github/github.sh --stop          stop nginx and take the hosts lines out again
#
# Needs: nginx, openssl, zip, ca-certificates-mono (apt-get install nginx openssl zip ca-certificates-mono).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
state=${GITHUB_STUB_DIR:-/tmp/veldevex-github}
build=${BUILD_DIR:-$here/../../src/bin/Release/net48}
user=${VELDEVEX_GITHUB_USER:-veldevex}
gist=${VELDEVEX_GIST_ID:-updategist}
commit=${VELDEVEX_GIST_COMMIT:-main}
repo=${VELDEVEX_REPO_NAME:-browser}
version=${UPDATE_VERSION:-26h2 build 11068}
hosts="github.com api.github.com gist.githubusercontent.com objects.githubusercontent.com raw.githubusercontent.com"
marker="# veldevex-github-stub"

stop() {
    [ -f "$state/nginx.pid" ] && nginx -c "$state/nginx.conf" -s stop 2>/dev/null || true
    sed -i "/$marker\$/d" /etc/hosts
}

if [ "${1:-}" = "--stop" ]; then
    stop
    echo "GitHub stand-in stopped"
    exit 0
fi
stop
mkdir -p "$state"

# A local CA, trusted system-wide (Mono's store follows through ca-certificates-mono), and a
# certificate for the GitHub host names signed by it.
if [ ! -f "$state/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=Veldevex GitHub stand-in CA" \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
    san=$(for h in $hosts; do printf 'DNS:%s,' "$h"; done)
    openssl req -newkey rsa:2048 -nodes -subj "/CN=github.com" -keyout "$state/site.key" -out "$state/site.csr" 2>/dev/null
    printf 'subjectAltName=%s\n' "${san%,}" > "$state/site.ext"
    openssl x509 -req -in "$state/site.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" -CAcreateserial \
        -days 30 -extfile "$state/site.ext" -out "$state/site.crt" 2>/dev/null
    cp "$state/ca.crt" /usr/local/share/ca-certificates/veldevex-github-stub.crt
    update-ca-certificates > /dev/null
fi
echo "127.0.0.1 $hosts $marker" >> /etc/hosts

# The update package: the build output, zipped, as the newer version.
www="$state/www"
rm -rf "$www"
asset="Veldevex_${version// /_}.zip"
tag="v${version// /_}"
download="$www/github.com/$user/$repo/releases/download/$tag"
mkdir -p "$download" "$www/api.github.com/repos/$user/$repo/releases" "$www/gist.githubusercontent.com/$user/$gist/raw/$commit"
(cd "$build" && zip -qr "$download/$asset" .)
sha=$(sha256sum "$download/$asset" | cut -d' ' -f1)
[ "${1:-}" = "--wrong-sha256" ] && sha=$(echo "$sha" | tr '0-9a-f' '1-9a-f0')
size_mb=$(( ($(stat -c %s "$download/$asset") + 1048575) / 1048576 ))
cat > "$www/gist.githubusercontent.com/$user/$gist/raw/$commit/version.json" <<JSON
{ "latestVersion": "$version", "fileSizeMb": $size_mb, "sha256": "$sha", "mandatory": false }
JSON
cat > "$www/api.github.com/repos/$user/$repo/releases/latest" <<JSON
{ "tag_name": "$tag", "assets": [ { "name": "$asset", "browser_download_url": "https://github.com/$user/$repo/releases/download/$tag/$asset" } ] }
JSON

cat > "$state/nginx.conf" <<CONF
pid $state/nginx.pid;
error_log $state/error.log;
events {}
http {
    access_log $state/access.log;
    types { application/json json; application/zip zip; }
    default_type application/json;
    server {
        listen 127.0.0.1:443 ssl;
        server_name $hosts;
        ssl_certificate $state/site.crt;
        ssl_certificate_key $state/site.key;
        root $www/\$host;
    }
}
CONF
nginx -c "$state/nginx.conf"
echo "GitHub stand-in serving $asset (sha256 $sha) on https://127.0.0.1"
echo "Start the browser with a fresh HOME (urls.xml is written at first start) and:"
echo "  VELDEVEX_GITHUB_USER=$user VELDEVEX_GIST_ID=$gist VELDEVEX_GIST_COMMIT=$commit VELDEVEX_REPO_NAME=$repo"
