#!/usr/bin/env bash
# Builds the installer, then drives the built exe under Xvfb as a person does: each case starts
# it in a fresh HOME, presses keys in its boxes with xdotool and reads Mono's store files after.
set -u
cd "$(dirname "$0")/.."
dotnet build src/Program.csproj -nologo -v q || exit 1
exe=$PWD/src/bin/Debug/net48/Program.exe
export DISPLAY=:37
Xvfb $DISPLAY -noreset -screen 0 1024x768x24 >/dev/null 2>&1 & xvfb=$!
root=$(mktemp -d)
trap 'kill $xvfb; rm -rf "$root"' EXIT
for i in $(seq 50); do xdotool getdisplaygeometry >/dev/null 2>&1 && break; sleep 0.1; done
passed=0 failed=0

fresh() { export HOME=$(mktemp -d -p "$root"); certs=$HOME/.config/.mono/certs; }
start() { "$@" mono "$exe" >/dev/null 2>&1 & pid=$!; }
# press TITLE KEY...: waits for the box whose title matches TITLE, presses the keys in it and
# waits for it to close; a box that does not come up is a failure.
press() {
  local t=$1 w= i; shift
  for i in $(seq 150); do w=$(xdotool search --name "$t" 2>/dev/null | head -1); [ -n "$w" ] && break; sleep 0.1; done
  [ -n "$w" ] || { failed=$((failed + 1)); echo "FAIL: no box '$t'"; kill "$pid" 2>/dev/null; return 1; }
  xdotool key --window "$w" "$@" 2>/dev/null
  for i in $(seq 100); do xdotool getwindowname "$w" >/dev/null 2>&1 || return 0; sleep 0.1; done
}
# finish: waits for the program to end; one that still shows a box after 10 s is killed.
finish() {
  local i; for i in $(seq 100); do kill -0 "$pid" 2>/dev/null || break; sleep 0.1; done
  kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null
}
held() { ls "$certs/$1"/*.cer 2>/dev/null | wc -l; }
# check NAME WANT: WANT is how many copies Trust and TrustedPublisher hold, such as "1 0".
check() {
  local got="$(held Trust) $(held TrustedPublisher)"
  if [ "$got" = "$2" ]; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1: got '$got', want '$2'"; fi
}
install() { start; press '^Instalar certificado' Return && press '^Certificado ' Return; finish; }
remove() { start "$@"; press '^Certificado ' shift+Tab Return && press '^Certificado ' Return; finish; }

fresh; install
check "install accepted" "1 1"

fresh; start; press '^Instalar certificado' Tab Return; finish
check "install cancelled" "0 0"

fresh; install; start; press '^Certificado ' Return; finish
check "removal declined" "1 1"

fresh; install; remove
check "removal accepted" "0 0"

fresh; mkdir -p "$certs"; touch "$certs/TrustedPublisher"; install
check "TrustedPublisher not writable" "1 0"
start; press '^Instalar certificado' Tab Return; finish
check "install offered again after a failed install" "1 0"

# As root a read-only folder keeps nothing out, so the program then runs without that override.
fresh; install; chmod 555 "$certs/Trust"; as=; [ "$(id -u)" = 0 ] && as="setpriv --bounding-set -dac_override"
remove $as
check "Root not writable on removal" "1 0"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
