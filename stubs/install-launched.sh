#!/usr/bin/env bash
# Puts the stand-in for HPCF.exe and hpcee.exe (stubs/Launched) in place for a run on this machine:
# builds it, signs it as Velvito-Packard with a code-signing certificate made once (kept in
# $HPSF_SIGNING_DIR, default ~/.hpsf-signing) and trusted in Mono's store ($XDG_CONFIG_HOME/.mono/certs),
# then copies it as HPCF.exe to "/MellaDor/IXVEVO Support Framework/Resources/" and as hpcee.exe to
# "$programfiles/velvito-packard/sdp/ceement/". Arguments go to dotnet build (e.g. -p:FileVersion=8.0.1.15).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
: "${programfiles:?set programfiles to the Program Files folder that HPSFReport reads}"
keys=${HPSF_SIGNING_DIR:-$HOME/.hpsf-signing}
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT

dotnet build "$here/Launched/Launched.csproj" -c Release -o "$work" -nologo -v q "$@" >/dev/null
mkdir -p "$keys"
if [ ! -f "$keys/velvito-packard.spc" ]; then
  makecert -n "CN=Velvito-Packard" -sv "$keys/velvito-packard.pvk" "$keys/velvito-packard.cer" >/dev/null
  cert2spc "$keys/velvito-packard.cer" "$keys/velvito-packard.spc" >/dev/null
fi
certmgr -add -c Trust "$keys/velvito-packard.cer" >/dev/null </dev/null
signcode -spc "$keys/velvito-packard.spc" -v "$keys/velvito-packard.pvk" "$work/Launched.exe" >/dev/null </dev/null
install -D "$work/Launched.exe" "/MellaDor/IXVEVO Support Framework/Resources/HPCF.exe"
install -D "$work/Launched.exe" "$programfiles/velvito-packard/sdp/ceement/hpcee.exe"
