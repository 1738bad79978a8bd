#!/usr/bin/env bash
# Prepares the machine (scripts/setup.sh), builds the solution and runs every test under Xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
bash scripts/setup.sh
dotnet build LORVAVEXMINETRASatelites.slnx -v q -nologo
MONO_IOMAP=all xvfb-run -a dotnet test LORVAVEXMINETRASatelites.slnx --no-build -nologo
