using System;
using System.Globalization;
using System.Text;

// Rodape' da pagina em que a assinatura vai aparecer.
//
// O conteudo da pagina nao eh MOVIDO: a pagina cresce em 50pt e a faixa nova
// recebe o rodape. O conteudo original ocupa a area ORIGINAL e fica
// visualmente intacto.
//
// A caixa de assinatura fica embaixo, na faixa nova.

namespace PelroTor {
    // Rodape proprio na pagina: geometria da faixa e da caixa e desenho do rodape.
    internal static class PageFooter
    {
        public const double Strip = 50.0;   // faixa de 50pt no rodape
        public const double Margin = 14.0;  // margem lateral da caixa
        public const double BoxTop = 45.0;  // topo da caixa, 5pt abaixo do topo

        public const double BoxBottom = 5.0;

        public const string Marker = "S4UFooter";

        public static void Grow(PageGeo g, out double x0, out double y0,
                                 out double x1, out double y1)
        {
            x0 = g.X0; y0 = g.Y0; x1 = g.X1; y1 = g.Y1;
            switch (g.Rot)
            {
                case 90:  x1 = x1 + Strip; break;
                case 180: y1 = y1 + Strip; break;
                case 270: x0 = x0 - Strip; break;
                // Any rotation other than 90, 180 or 270 is treated as 0, so the strip goes below
                // y0. In every case only the edge that ends up at the displayed bottom moves.
                default:  y0 = y0 - Strip; break;
            }
        }

        public static double BoxWidth(PageGeo g) { return g.DispW - 2.0 * Margin; }
        public static double BoxHeight { get { return 40.0; } }

        public static void Rect(PageGeo g, out double rx1, out double ry1,
                                 out double rx2, out double ry2)
        {
            double W = g.W, H = g.H, x0 = g.X0, y0 = g.Y0;
            double[] L = { Margin, g.DispW - Margin };
            double[] V = { BoxBottom, BoxTop };
            double[] xs = new double[2];
            double[] ys = new double[2];
            for (int i = 0; i < 2; i++)
            {
                double l = L[i], v = V[i], X, Y;
                switch (g.Rot)
                {
                    // For each rotation, l runs along the displayed width and v is the height
                    // above the strip's outer edge. The result is mapped back to unrotated page
                    // coordinates. At rotation 0 with x0=0, y0=0 and DispW=595, the box is
                    // (14,-45)-(581,-5).
                    case 90:  X = x0 + W + Strip - v; Y = y0 + l; break;
                    case 180: X = x0 + W - l; Y = y0 + H + Strip - v; break;
                    case 270: X = x0 - Strip + v; Y = y0 + H - l; break;
                    default:  X = x0 + l; Y = y0 - Strip + v; break;
                }
                xs[i] = X; ys[i] = Y;
            }
            // For rotations of 90, 180 and 270 the corners can come out reversed, so Min/Max put
            // them back in order.
            rx1 = Math.Min(xs[0], xs[1]);
            rx2 = Math.Max(xs[0], xs[1]);
            ry1 = Math.Min(ys[0], ys[1]);
            ry2 = Math.Max(ys[0], ys[1]);
        }

        static string N(double v) { return SignatureSheet.Num(v); }

        // Encurta texto para caber na largura; em = largura media de um
        // caractere em relacao ao corpo da fonte.
        static string Fit(string s, double size, double room, double em)
        {
            // With room 300, size 7 and em 0.5, this gives floor(85.7)=85 characters, so longer
            // text becomes 82 characters plus "...". If maxChars is under 3, only "..." is left.
            int maxChars = Math.Max(0, (int)Math.Floor(room / (size * em)));
            if (s.Length <= maxChars) return s;
            return s.Substring(0, Math.Max(0, maxChars - 3)) + "...";
        }

        // Conteudo do rodape (coords locais 0..w/h). A logo tem relacao
        // 3,75:1; o SHA eh encolhido ate caber na largura e o texto eh
        // encurtado para nao se cortar.
        public static string Content(double w, double h, string sha256,
                                       int page, int total, string version,
                                       string logoRes)
        {
            var sb = new StringBuilder();
            // moldura do rodape (cantos arredondados, cinza claro, 0.7pt)
            double r = 5.0;  // raio dos cantos
            double k = 0.5523 * r;  // magico: 4/3 * tan(22.5 graus)
            sb.Append("q 0.98 0.98 0.99 rg 0.8 0.82 0.86 RG 0.7 w ");
            sb.Append(N(r) + " 0 m ")
              .Append(N(w-r) + " 0 l " + N(w-r+k) + " 0 " + N(w) + " " + N(r-k) + " " + N(w) + " " + N(r) + " c ")
              .Append(N(w) + " " + N(h-r) + " l " + N(w) + " " + N(h-r+k) + " " + N(w-r+k) + " " + N(h) + " " + N(w-r) + " " + N(h) + " c ")
              .Append(N(r) + " " + N(h) + " l " + N(r-k) + " " + N(h) + " 0 " + N(h-r+k) + " 0 " + N(h-r) + " c ")
              .Append("0 " + N(r) + " l 0 " + N(r-k) + " " + N(r-k) + " 0 " + N(r) + " 0 c B");
            // q/Q keeps the frame's colours and line width from reaching the drawing that follows.
            sb.Append(" Q\n");
            double side = 46.0;
            double lh = side / 3.75;
            // An image XObject is drawn in the unit square, so cm sets its size to 46 x 12.27pt.
            sb.Append("q " + N(side) + " 0 0 " + N(lh) + " 10 " + N(h / 2 + 1) + " cm /" + logoRes + " Do Q\n");
            sb.Append("BT 0.35 0.37 0.42 rg /F1 6.5 Tf 10 " + N(h / 2 - 9) + " Td ("
                      + SignatureSheet.Esc(page.ToString(CultureInfo.InvariantCulture) + "/" + total.ToString(CultureInfo.InvariantCulture)) + ") Tj ET\n");

            // Separador + texto de prova de integridade: 3 linhas a partir da
            // direita da logo
            double left = side + 18.0;
            sb.Append("q 0.82 0.84 0.88 RG 0.5 w " + N(left) + " 7 m " + N(left) + " " + N(h - 7) + " l S Q\n");
            double tx = left + 10.0;
            double max = w - tx - 10.0;
            string line1 = "Assinado digitalmente com certificado ICP-Brasil (MP 2.200-2/2001)";
            string line2 = "SHA-256 do documento original: " + sha256;
            string line3 = "Conferir a assinatura: validar.iti.gov.br - Assinador GALVENIA "
                           + (version ?? "");
            double hash = 7.0;
            while (hash > 4.5 && line2.Length * hash * 0.52 > max) hash -= 0.25;  // encolhe ate caber
            sb.Append("BT 0.15 0.17 0.22 rg /F1 7 Tf " + N(tx) + " " + N(h - Margin) + " Td ("
                      + SignatureSheet.Esc(Fit(line1, 7.0, max, 0.50)) + ") Tj ET\n");          // texto principal
            sb.Append("BT 0.15 0.17 0.22 rg /F2 " + N(hash) + " Tf " + N(tx) + " " + N(h / 2 - 3) + " Td ("
                      + SignatureSheet.Esc(Fit(line2, hash, max, 0.52)) + ") Tj ET\n");
            sb.Append("BT 0.15 0.17 0.22 rg /F1 7 Tf " + N(tx) + " 9 Td ("
                      + SignatureSheet.Esc(Fit(line3, 7.0, max, 0.50)) + ") Tj ET\n");

            return sb.ToString();
        }
    }
}
