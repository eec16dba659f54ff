using Xunit;

namespace PelroTor.Tests
{
    public class SealTests
    {
        // Selo no canto superior esquerdo da página como ela aparece (25% × 10%), numa
        // página 600 × 800 girada: o retângulo na página sem giro e a faixa de baixo do selo.
        [Theory]
        [InlineData(0, 0, 720, 150, 800, "[0 720 150 730]")]
        [InlineData(90, 0, 0, 60, 200, "[50 0 60 200]")]
        [InlineData(180, 450, 0, 600, 80, "[450 70 600 80]")]
        [InlineData(270, 540, 600, 600, 800, "[540 600 550 800]")]
        public void PutsTheSealWhereTheRotatedPageShowsIt(int rot, double ex1, double ey1, double ex2, double ey2, string bottomStrip)
        {
            var page = new PageGeo { Num = 4, X0 = 0, Y0 = 0, X1 = 600, Y1 = 800, Rot = rot };
            var place = new SealPlace { Page = 1, U0 = 0, V0 = 0, U1 = 0.25, V1 = 0.1 };

            double x1, y1, x2, y2, w, h;
            Seal.RectFor(page, place, out x1, out y1, out x2, out y2, out w, out h);

            Assert.Equal(new[] { ex1, ey1, ex2, ey2 }, new[] { x1, y1, x2, y2 });
            Assert.Equal(0.25 * page.DispW, w, 6);
            Assert.Equal(0.1 * page.DispH, h, 6);
            Assert.Equal("[" + ex1 + " " + ey1 + " " + ex2 + " " + ey2 + "]", Seal.MapBox(page, x1, y1, w, h, 0, 0, w, h));
            Assert.Equal(bottomStrip, Seal.MapBox(page, x1, y1, w, h, 0, 0, w, 10));
        }
    }
}
