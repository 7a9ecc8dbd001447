#!/bin/sh
# Stand-in for the voice conversion engine's command-line script that 001's SongPipelineService
# runs as: <script> infer --input-path IN --output-path OUT --pitch N [--pth-path ... --split-audio]
# It reads no voice model: it shifts the vocal in IN by N semitones with ffmpeg and writes OUT.
set -e
shift # infer
input=""; output=""; pitch=0
while [ $# -gt 0 ]; do
  case "$1" in
    --input-path) input="$2"; shift ;;
    --output-path) output="$2"; shift ;;
    --pitch) pitch="$2"; shift ;;
    --pth-path|--index-path|--f0-method|--embedder-model|--export-format) shift ;;
  esac
  shift
done
ratio=$(awk "BEGIN { print 2 ^ ($pitch / 12) }")
ffmpeg -hide_banner -nostdin -y -i "$input" -af "rubberband=pitch=$ratio" -c:a pcm_s16le "$output"
