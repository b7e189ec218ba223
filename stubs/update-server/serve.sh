#!/usr/bin/env bash
# 替身（stand-in）：更新服务器。真正的更新服务器这里拿不到；本脚本把一份构建输出打成 zip，
# 写出 update.json（version / url / sha256 / notes / date），并只在 127.0.0.1 上用 python3 -m http.server 提供。
# 用法：stubs/update-server/serve.sh <构建输出目录> <版本号> [端口，默认 8765]
# 然后：WAR3MAP_UPDATE_URL=http://127.0.0.1:<端口>/update.json mono …/War3MapChecker.exe --update-selftest
set -euo pipefail
src=$1 ver=$2 port=${3:-8765}
root=$(mktemp -d)
zip="War3MapChecker-$ver.zip"
(cd "$src" && python3 -m zipfile -c "$root/$zip" .)
sha=$(sha256sum "$root/$zip" | cut -d' ' -f1)
cat > "$root/update.json" <<JSON
{"version":"$ver","url":"http://127.0.0.1:$port/$zip","sha256":"$sha","notes":"本机替身服务器提供的 $ver","date":"$(date +%F)"}
JSON
echo "清单: http://127.0.0.1:$port/update.json（目录 $root）"
exec python3 -m http.server "$port" --bind 127.0.0.1 --directory "$root"
