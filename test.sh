#!/bin/bash
# Builds the three programs into out/ and the tests, then runs the tests under Mono in Xvfb, in a
# temporary home, with loopback as the only network (the desktop app's LAN discovery must reach nothing else).
set -e
cd "$(dirname "$0")"
dotnet build tests/Tests.csproj -v q -nologo
runner="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
export HOME=$(mktemp -d) PATH="$PWD/stubs:$PATH" LANG=C.UTF-8
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -addext "subjectAltName=DNS:127.0.0.1,DNS:files.example" \
  -keyout "$HOME/key.pem" -out "$HOME/cert.pem" 2>/dev/null
openssl pkcs12 -export -in "$HOME/cert.pem" -inkey "$HOME/key.pem" -out "$HOME/cert.pfx" -passout pass: \
  -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1
cert-sync --quiet --user "$HOME/cert.pem"
(cat /etc/hosts; echo "127.0.0.1 files.example") > "$HOME/hosts"
unshare -n -m sh -c 'ip link set lo up && mount --bind "$HOME/hosts" /etc/hosts &&
  exec xvfb-run -a mono "$0" tests/bin/Debug/net48/Tests.dll -noshadow $TESTS' "$runner" | tee "$HOME/tests.log"
status=${PIPESTATUS[0]}
read -r total errors failed skipped < <(sed -n 's/.*Total: \([0-9]*\), Errors: \([0-9]*\), Failed: \([0-9]*\), Skipped: \([0-9]*\).*/\1 \2 \3 \4/p' "$HOME/tests.log")
echo "tests: $((total - errors - failed - skipped)) passed, $((errors + failed)) failed"
exit $status
