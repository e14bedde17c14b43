#!/usr/bin/env bash
# Regenerates Content/ (all but Content/Maps) from the scripts in this folder. See README.md.
# Needs: python3, oggenc (Debian vorbis-tools), fonts-dejavu-core, the dotnet SDK (FontTool, dotnet-mgcb 3.8.3).
set -euo pipefail
cd "$(dirname "$0")"
python3 make_content.py sprite-names.txt
python3 make_effects.py
dotnet run --project FontTool/FontTool.csproj --artifacts-path /tmp/finaldays-fonttool -- ../Content
if ! command -v mgcb >/dev/null; then
    dotnet tool install --tool-path /tmp/finaldays-mgcb dotnet-mgcb --version 3.8.3 >/dev/null
    export PATH="/tmp/finaldays-mgcb:$PATH"
fi
mgcb /@:Content.mgcb /rebuild
(cd ../../003_FinalDaysServer/ContentSource && mgcb /@:Content.mgcb /rebuild)
