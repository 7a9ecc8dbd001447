#!/bin/sh
# Stand-in for the song separator engine (vocal/instrumental stem splitter) that 001's
# SongPipelineService runs. Takes the pipeline's arguments:
#   <input.wav> --ensemble_preset ID --output_dir DIR --model_file_dir DIR --output_format WAV [...]
# and writes <song>_(Vocals)_preset_<ID>.wav and <song>_(Instrumental)_preset_<ID>.wav into DIR
# with ffmpeg: the vocal is the centre channel (L+R)/2, the instrumental the side channel (L-R)/2.
set -e
input="$1"; shift
preset=""; outdir=""
while [ $# -gt 0 ]; do
  case "$1" in
    --ensemble_preset) preset="$2"; shift ;;
    --output_dir) outdir="$2"; shift ;;
    --model_file_dir|--output_format|--mdxc_segment_size) shift ;;
  esac
  shift
done
song=$(basename "$input"); song="${song%.*}"
mkdir -p "$outdir"
ffmpeg -hide_banner -nostdin -y -i "$input" \
  -filter_complex "[0:a]asplit[a][b];[a]pan=stereo|c0=0.5*c0+0.5*c1|c1=0.5*c0+0.5*c1[v];[b]pan=stereo|c0=0.5*c0-0.5*c1|c1=0.5*c1-0.5*c0[i]" \
  -map "[v]" -c:a pcm_s16le "$outdir/${song}_(Vocals)_preset_${preset}.wav" \
  -map "[i]" -c:a pcm_s16le "$outdir/${song}_(Instrumental)_preset_${preset}.wav"
