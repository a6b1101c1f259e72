#!/usr/bin/env bash
# Starts Сафтификатор on this machine (Linux, Mono, under Xvfb unless a display is set) with its stand-ins:
# PostgreSQL with the demo Делта Про database (SqlServer/setup.sh), the licence server that refuses
# (LicenseServer/server.py, 127.0.0.1:8765) and the update server (UpdateServer/serve.sh, 127.0.0.1:8766), with the
# user's settings pointed at the last two, and Windows Explorer (Shell/explorer.exe, first on PATH).
# Installs Mono and Xvfb from Debian when missing.
# Usage: bash stubs/start.sh [program options]   e.g. --conn stubs/SqlServer/demo-connection.json
set -euo pipefail
root=$(cd "$(dirname "$0")/.." && pwd)
need=()
command -v mono >/dev/null || need+=(mono-runtime mono-devel libmono-system-windows-forms4.0-cil)
command -v xvfb-run >/dev/null || need+=(xvfb xauth)
if ((${#need[@]})); then
    apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${need[@]}" >/dev/null
fi
bash "$root/stubs/SqlServer/setup.sh"

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
pids=()
listening 8765 || { python3 "$root/stubs/LicenseServer/server.py" 8765 & pids+=($!); }
listening 8766 || { bash "$root/stubs/UpdateServer/serve.sh" 8766 >/dev/null 2>&1 & pids+=($!); }
trap '((${#pids[@]})) && kill "${pids[@]}" 2>/dev/null; true' EXIT

python3 - <<'PY'
import json, os
path = os.path.join(os.environ.get("XDG_CONFIG_HOME") or os.path.expanduser("~/.config"), "Saftifikator", "settings.json")
os.makedirs(os.path.dirname(path), exist_ok=True)
settings = json.load(open(path, encoding="utf-8-sig")) if os.path.exists(path) else {}
settings.update(LicenseServer="http://127.0.0.1:8765/", UpdateServer="http://127.0.0.1:8766/")
json.dump(settings, open(path, "w", encoding="utf-8"), indent=2, ensure_ascii=False)
PY

dotnet build "$root/Saftifikator.App/Saftifikator.App.csproj" -nologo -v q -clp:ErrorsOnly
args=() prev=""
for a in "$@"; do [[ "$prev" == --shots || "$prev" == --conn || "$prev" == --import ]] && args+=("$(realpath -m "$a")") || args+=("$a"); prev=$a; done
cd "$root/Saftifikator.App/bin/Debug/net48"
export MONO_IOMAP=all PATH="$root/stubs/Shell:$PATH"
# Mono's X input method crashes on keys it has to look up (Xutf8LookupString); plain key lookup instead.
export MONO_WINFORMS_XIM_STYLE=disabled
if [[ -n "${DISPLAY:-}" ]]; then mono Saftifikator.exe "${args[@]}"
else xvfb-run -a -s "-screen 0 1280x1024x24" mono Saftifikator.exe "${args[@]}"; fi
