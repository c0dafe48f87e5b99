#!/usr/bin/env bash
# Makes the HTTPS stand-ins' certificate for localhost and 127.0.0.1 once, in ~/.standin, and adds
# it to this machine's trusted certificates, so that clients trust the stand-ins with no check
# switched off. Needs root, openssl and ca-certificates.
set -euo pipefail
dir="$HOME/.standin"
if [ ! -f "$dir/localhost.crt" ]; then
	mkdir -p "$dir"
	openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
		-addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
		-keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/localhost.crt" /usr/local/share/ca-certificates/standin-localhost.crt; then
	cp "$dir/localhost.crt" /usr/local/share/ca-certificates/standin-localhost.crt
	update-ca-certificates >/dev/null
fi
