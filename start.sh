#!/usr/bin/env bash
# Starts the tool against the stand-in host (stubs/host.sh), on a virtual display when none is set.
set -e
cd "$(dirname "$0")"
source stubs/host.sh
cd src/bin/Debug/net48
if [[ -z ${DISPLAY:-} ]]; then exec xvfb-run -a mono CredentialChangeTool.exe; fi
exec mono CredentialChangeTool.exe
