#!/bin/sh
# 演示启动：只做主程序的那部分（备好 1.0.0.0 的主程序与 2.0.0.0 的新版本），再拉起升级器。
set -e
root=$(cd "$(dirname "$0")/.." && pwd)
demo="$root/demo"
rm -rf "$demo"
dotnet build "$root/ZalteRen.csproj" -c Release -o "$demo/build/updater" -v q -nologo
dotnet build "$root/stubs/MainProgram" -c Release -p:Version=1.0.0.0 -o "$demo/build/v1" -v q -nologo
dotnet build "$root/stubs/MainProgram" -c Release -p:Version=2.0.0.0 -o "$demo/build/v2" -v q -nologo
mkdir -p "$demo/App/update"
cp "$demo/build/v1/MainProgram.exe" "$demo/App/MainProgram.exe"
cp "$demo/build/v2/MainProgram.exe" "$demo/App/update/MainProgram.exe"
cp "$demo/build/updater/ZalteRen.exe" "$demo/App/update/ZalteRen.exe"
PATH="$root/stubs:$HOME/.dotnet/tools:$PATH" mono "$demo/App/update/ZalteRen.exe" \
    --target "$demo/App/MainProgram.exe" --package "$demo/App/update/MainProgram.exe"
