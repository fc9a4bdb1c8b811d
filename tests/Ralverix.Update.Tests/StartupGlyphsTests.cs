/*
 * Measure sums per-character advances from the font in StartupGlyphs.zip. Two characters measure
 * as the sum of each, and a character with no glyph measures like '?'.
 */
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class StartupGlyphsTests
    {
        [Fact]
        public void MeasureAddsTheAdvancesOfTheEmbeddedFont()
        {
            using (var glyphs = new StartupGlyphs("StartupGlyphs.zip"))
            {
                Assert.True(glyphs.Measure("Ş", 16) > 0);
                Assert.Equal(glyphs.Measure("Ş", 16) + glyphs.Measure("ü", 16), glyphs.Measure("Şü", 16), 3);
                Assert.Equal(glyphs.Measure("?", 16), glyphs.Measure("\u4e00", 16));
            }
        }
    }
}
