#!/usr/bin/env bash
# Stand-in for the VC server, which is not rebuilt here: a TLS listener on loopback
# (openssl s_server) with a self-signed certificate made on the spot. Any TCP listener also
# stands in for the proxy, so the same script serves for that on another port.
#   bash stubs/listener.sh [PORT]      (default 8443; Ctrl-C stops it)
set -euo pipefail
port=${1:-8443}
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -subj /CN=localhost -days 2 \
   -keyout "$dir/vc.key" -out "$dir/vc.crt" 2>/dev/null
exec openssl s_server -quiet -www -accept "127.0.0.1:$port" -cert "$dir/vc.crt" -key "$dir/vc.key"
