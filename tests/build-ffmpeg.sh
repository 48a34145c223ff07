#!/usr/bin/env bash
# Builds the FFmpeg 7.1 shared libraries that VideoDecoder loads (FFmpeg.AutoGen 7.1.1 binds
# avcodec 61, avutil 59, swscale 8) from Debian's trixie source package into native/.
# Debian 12 itself ships FFmpeg 5.1, whose struct layouts the bindings cannot use.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)"
native="$root/native"
libs=(libavcodec.so.61 libavutil.so.59 libswscale.so.8)
if [ -f "$native/${libs[0]}" ] && [ -f "$native/${libs[1]}" ] && [ -f "$native/${libs[2]}" ]; then
    exit 0
fi

work="${FFMPEG_BUILD_DIR:-$root/obj/ffmpeg-src}"
mkdir -p "$work/apt/lists/partial" "$work/apt/cache/archives/partial" "$work/src"
# The archive address comes from the machine's own apt configuration (deb822 first, then the one-line format).
archive="$(awk '$1 == "URIs:" { print $2; exit }' /etc/apt/sources.list.d/*.sources 2>/dev/null || true)"
[ -n "$archive" ] || archive="$(awk '$1 == "deb" { sub(/^[ \t]*deb[ \t]+(\[[^\]]*\][ \t]*)?/, ""); print $1; exit }' /etc/apt/sources.list 2>/dev/null || true)"
[ -n "$archive" ] || { echo "build-ffmpeg.sh: no package archive address found in /etc/apt/sources.list.d/*.sources or /etc/apt/sources.list" >&2; exit 1; }
# A private source list, lists folder and cache folder, so the system's apt setup stays as it is.
cat > "$work/apt/sources.list" <<LIST
deb-src $archive trixie main
LIST
opts=(-o Dir::Etc::SourceList="$work/apt/sources.list" -o Dir::Etc::SourceParts=/dev/null
      -o Dir::State::Lists="$work/apt/lists" -o Dir::Cache="$work/apt/cache")
apt-get "${opts[@]}" update -qq
cd "$work/src"
ls ffmpeg_7.1*.dsc >/dev/null 2>&1 || apt-get "${opts[@]}" source --download-only -qq ffmpeg
rm -rf ffmpeg-7.1*/
tar -xf "$(ls ffmpeg_7.1*.orig.tar.* | head -n1)"
cd "$(ls -d ffmpeg-7.1*/ | head -n1)"
./configure --disable-everything --enable-decoder=h264 --enable-parser=h264 \
    --enable-shared --disable-static --disable-programs --disable-doc --disable-avdevice \
    --disable-avformat --disable-avfilter --disable-swresample --disable-network \
    --disable-x86asm --disable-autodetect >/dev/null
make -j"$(nproc)" >/dev/null 2>"$work/make.log" || { tail -n 40 "$work/make.log"; exit 1; }
mkdir -p "$native"
cp -L libavcodec/libavcodec.so.61 libavutil/libavutil.so.59 libswscale/libswscale.so.8 "$native/"
