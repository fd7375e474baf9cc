#!/bin/sh
# 替身：代替 Windows 的 Shell.Application 解压内嵌的 aria2.zip（Mono 没有它）。
# 按解压后的样子铺好 ExtractionDir，Aria2Manager 见四个文件都在就跳过解压：
#   aria2.conf、aria2.session 取自 src/Resources；
#   aria2c.exe 是运行 Debian 真 aria2c 的脚本；libcurl.dll 只是占位。
set -e
dir="${XDG_CONFIG_HOME:-$HOME/.config}/rodownloader"
mkdir -p "$dir"
resources="$(dirname "$0")/../src/Resources"
cp "$resources/aria2.conf" "$resources/aria2.session" "$dir/"
cat > "$dir/aria2c.exe" <<'SCRIPT'
#!/bin/sh
# 替身：代替 Windows 的 aria2c.exe，以同样的参数运行 Debian 的 aria2c（exec，Kill 即结束 aria2c）
exec aria2c "$@"
SCRIPT
chmod +x "$dir/aria2c.exe"
echo "替身：代替 Windows 的 libcurl.dll，Debian 的 aria2c 不需要它" > "$dir/libcurl.dll"
