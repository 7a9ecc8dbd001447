"""Stand-in for the local Qwen3-VL vision model that LocalVisionSemanticService asks about archive frames.

The request is an OpenAI-style chat completion whose user content holds the frame as an image_url
data URL (JPEG). The answer is read from that image alone: ffmpeg scales it to 160 px wide RGB,
a brightness seam down the middle (and across it) gives the layout solo / split / four_panel, the
brightness and colour give neutral tags, and a red-and-blue bar overlaid at the top of a split frame
marks a visible PK. Countdown, ranks and scores need text reading this stand-in does not do, so they
are reported as unreadable (null), as the prompt asks for anything it cannot read.

Hooked into model_server.py as an (accepts, answer) pair: accepts(chat) is true for requests that
carry an image.
"""
import base64
import json
import subprocess

WIDTH = 160
EDGE_STEP = 0.08
SEPARATOR = 0.55


def accepts(chat):
    return bool(chat.images)


def decode(url):
    data = base64.b64decode(url.split(",", 1)[1])
    raw = subprocess.run(
        ["ffmpeg", "-loglevel", "error", "-f", "image2pipe", "-i", "pipe:0", "-vf", f"scale={WIDTH}:-2",
         "-f", "rawvideo", "-pix_fmt", "rgb24", "pipe:1"],
        input=data, capture_output=True, check=False).stdout
    height = len(raw) // (WIDTH * 3)
    return raw, height


def separator(luma, width, height, columns):
    lines, span = (width, height) if columns else (height, width)
    shares = [0.0] * lines
    for line in range(1, lines - 1):
        steps = 0
        for along in range(span):
            before = luma[along * width + line - 1] if columns else luma[(line - 1) * width + along]
            after = luma[along * width + line + 1] if columns else luma[(line + 1) * width + along]
            steps += abs(after - before) >= EDGE_STEP
        shares[line] = steps / span
    inner = sorted(shares[1:lines - 1])
    best = max(shares[lines * 45 // 100: lines * 45 // 100 + lines // 10 + 1])
    return max(0.0, min(1.0, best - inner[len(inner) // 2]))


def red_blue(raw, width, top, bottom):
    red = blue = total = 0
    for y in range(top, bottom):
        for x in range(width // 5, width * 4 // 5):
            r, g, b = raw[(y * width + x) * 3: (y * width + x) * 3 + 3]
            red += r >= 150 and r - g >= 60 and r - b >= 60
            blue += b >= 150 and b - r >= 60 and b - g >= 30
            total += 1
    return (red / total, blue / total) if total else (0.0, 0.0)


def look(url):
    raw, height = decode(url)
    pixels = [raw[i:i + 3] for i in range(0, WIDTH * height * 3, 3)]
    luma = [(0.299 * r + 0.587 * g + 0.114 * b) / 255 for r, g, b in pixels]
    vertical = separator(luma, WIDTH, height, True)
    horizontal = separator(luma, WIDTH, height, False)
    split = vertical >= SEPARATOR
    layout = ("four_panel" if horizontal >= SEPARATOR else "split") if split else "solo"
    red, blue = red_blue(raw, WIDTH, 0, height * 14 // 100)
    red_below, blue_below = red_blue(raw, WIDTH, height * 30 // 100, height * 44 // 100)
    pk = split and red >= 0.04 and blue >= 0.04 and red + blue - red_below - blue_below >= 0.05
    brightness = sum(luma) / len(luma)
    saturation = sum(max(p) - min(p) for p in pixels) / len(pixels) / 255
    tags = ["光线偏暗" if brightness < 0.25 else "画面明亮" if brightness > 0.7 else "光线正常"]
    if saturation < 0.08:
        tags.append("色调偏灰")
    tiles = []
    if pk:
        positions = ("top_left", "top_right", "bottom_left", "bottom_right") if layout == "four_panel" else ("top_left", "top_right")
        tiles = [{"position": position, "rank": None, "value": None} for position in positions]
    return {"ok": True, "layout": layout, "tags": tags, "confidence": round(vertical if split else 1 - vertical, 3),
            "pk_visible": pk, "remaining_seconds": None, "tiles": tiles}


def answer(chat):
    url = chat.images[0].get("image_url", {}).get("url", "")
    return json.dumps(look(url), ensure_ascii=False)
