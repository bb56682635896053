#!/usr/bin/env bash
# Starts the Rhino stand-in: the render service stand-in first (when stubs/RenderService is there), then the
# program under Mono with a virtual display, loading the prilalor Rhino plug-in (and, for the Grasshopper command,
# the Grasshopper plug-in) when they build.
#
#   stubs/Rhino/start.sh [more plug-in files or folders]      # then type commands; Commands lists them, Exit ends
#
# RHINO_STANDIN_HOME keeps plug-in settings (default ~/.rhino-standin). RHINO_STANDIN_NO_SERVICE=1 skips the service.
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
root="$(cd "$here/../.." && pwd)"

if [ -z "${RHINO_STANDIN_NO_SERVICE:-}" ] && [ -f "$root/stubs/RenderService/start.sh" ]; then
  # The service ends when this process (exec'd into the program below) ends.
  export PRILALOR_STANDIN_PARENT=$$
  eval "$(bash "$root/stubs/RenderService/start.sh")"
fi

# Quiet unless a build fails.
build() { local log; log="$(dotnet build "$1" -nologo -v q 2>&1)" || { echo "$log" >&2; return 1; }; }
build "$here/Rhino.csproj"

# The stand-ins the program picks up when they are built: the Eto platform (panels) and Grasshopper.
for stub in EtoPlatform/Eto.StandIn.csproj Grasshopper/Grasshopper.csproj; do
  [ -f "$root/stubs/$stub" ] && { build "$root/stubs/$stub" || echo "stubs/$stub did not build; going on without it." >&2; }
done

plugins=()
plugin_project="$root/Prilalor.RhinoPlugin/Prilalor.RhinoPlugin.csproj"
if [ -f "$plugin_project" ]; then
  if build "$plugin_project"; then
    plugins+=("$root/Prilalor.RhinoPlugin/bin/Debug/Prilalor.RhinoPlugin.rhp")
  else
    echo "The prilalor plug-in did not build; starting without it." >&2
  fi
fi

# The Grasshopper plug-in, for the Grasshopper command's canvas.
gha_project="$root/Prilalor.Grasshopper/Prilalor.Grasshopper.csproj"
if [ -f "$gha_project" ]; then
  if build "$gha_project"; then
    export GRASSHOPPER_STANDIN_LIBRARIES="$root/Prilalor.Grasshopper/bin/Debug/Prilalor.Grasshopper.gha${GRASSHOPPER_STANDIN_LIBRARIES:+:$GRASSHOPPER_STANDIN_LIBRARIES}"
  else
    echo "The prilalor Grasshopper plug-in did not build; Grasshopper starts without it." >&2
  fi
fi

exec xvfb-run -a mono --debug "$here/bin/Debug/Rhino.exe" "${plugins[@]}" "$@"
