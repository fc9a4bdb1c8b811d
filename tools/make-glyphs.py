#!/usr/bin/python3
# Renders the bitmap font that StartupGlyphs reads into src/StartupGlyphs.zip: for every size
# from 8 to 46 pixels, "<px>.png" (a 16-column grid of square cells of px*2+8 pixels, one a
# character of StartupGlyphs.Characters in that order, drawn white with alpha coverage from
# offset (2, 2) in its cell) and "<px>.json" (the advance widths, one a character).
# Needs Debian's python3-pil and fonts-dejavu-core: /usr/bin/python3 tools/make-glyphs.py
import io, json, os, re, zipfile
from PIL import Image, ImageDraw, ImageFont

top = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
source = open(os.path.join(top, "src", "StartupGlyphs.cs"), encoding="utf-8").read()
literal = re.search(r'const string Characters =\s*"((?:[^"\\]|\\.)*)"', source).group(1)
characters = re.sub(r'\\(.)', r'\1', literal)
font_file = "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"

with zipfile.ZipFile(os.path.join(top, "src", "StartupGlyphs.zip"), "w", zipfile.ZIP_DEFLATED) as archive:
    for px in range(8, 47):
        font = ImageFont.truetype(font_file, px)
        cell = px * 2 + 8
        rows = (len(characters) + 15) // 16
        coverage = Image.new("L", (16 * cell, rows * cell), 0)
        draw = ImageDraw.Draw(coverage)
        for i, c in enumerate(characters):
            draw.text(((i % 16) * cell + 2, (i // 16) * cell + 2), c, font=font, fill=255, anchor="la")
        white = Image.new("L", coverage.size, 255)
        image = io.BytesIO()
        Image.merge("RGBA", (white, white, white, coverage)).save(image, "PNG", optimize=True)
        archive.writestr("%d.png" % px, image.getvalue())
        archive.writestr("%d.json" % px, json.dumps([round(font.getlength(c), 3) for c in characters]))
