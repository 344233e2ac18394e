#!/usr/bin/env bash
# Starts the device stand-ins on pseudo-terminals and the program with the sample profile (or the
# options given), all built from this checkout. The program's serial ports are /tmp/technolog/NAME;
# the stand-ins sit at /tmp/technolog/NAME-dev. The stand-ins' console (a key turned, a jumper
# set: "set NT CH ORD VALUE") is the pipe /tmp/technolog/panel, for example:
#   echo "set 1 0 8227 1" > /tmp/technolog/panel
set -euo pipefail
cd "$(dirname "$0")/.."
for p in 002_Technolog/Technolog.csproj stubs/DeviceSim/DeviceSim.csproj; do
  dotnet build -v q -nologo "$p" >/dev/null
done
# the older program's stand-in, to which legacy .xml profiles are handed
dotnet build -v q -nologo stubs/Legacy/Legacy.csproj -o 002_Technolog/bin/Debug/net48 >/dev/null
sh stubs/build-ptyline.sh
export MONO_IOMAP=all LD_PRELOAD=$PWD/stubs/ptyline.so
dir=/tmp/technolog
mkdir -p $dir
pids=()
trap 'kill "${pids[@]}" 2>/dev/null || true' EXIT
for name in meter sks loader spt940 spt940usb lgk spbus; do
  socat pty,raw,echo=0,link=$dir/$name pty,raw,echo=0,link=$dir/$name-dev & pids+=($!)
  while [ ! -e $dir/$name-dev ]; do sleep 0.1; done
done
rm -f $dir/panel; mkfifo $dir/panel
sim=stubs/DeviceSim/bin/Debug/net48
# the console reads the pipe opened for writing too, so that it never sees an end
mono $sim/DeviceSim.exe --sks $dir/sks-dev --printer 9101 --loader $dir/loader-dev L99.05-F10 --m4 $dir/meter-dev $sim/seeds/spt944.xml \
  --m4 $dir/spt940-dev,$dir/spt940usb-dev $sim/seeds/spt940.xml --m4 $dir/lgk-dev $sim/seeds/lgk410.xml \
  --spbus $dir/spbus-dev $sim/seeds/${SPBUS_SEED:-spt963.xml} <>$dir/panel & pids+=($!)
cd 002_Technolog/bin/Debug/net48
mono TechnologBench.exe "$@"
