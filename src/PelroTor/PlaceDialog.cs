/*
 * Lets the user pick where a signature seal goes on one rendered page at a time, and returns it as
 * a SealPlace whose U0/V0/U1/V1 are fractions of the page image's width and height and whose Page
 * is 1-based. The constructor builds the controls and loads the logo. OnShown renders the first
 * page through the PdfPreview, and Go renders again when the page buttons change pageIdx. The
 * mouse handlers share the dragging and moving flags and the dragFrom, dragTo and moveGrab points:
 * a press inside the shown seal moves it, and a press anywhere else draws a new box that OnUp
 * turns into a placement. ProcessCmdKey nudges the seal with the arrow keys, OnPaint draws either
 * the dashed drag box or a seal preview, and the OK button copies the state into Result and
 * ApplyToRest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace PelroTor
{
    // Janela "Onde fica o selo": mostra as páginas do documento (uma por vez) e deixa
    // clicar ou arrastar onde o selo vai; o selo já colocado pode ser arrastado ou
    // movido com as setas.
    internal sealed class PlaceDialog : Form
    {
        /// <summary>
        /// Pixel width requested from preview.Render. All later conversions use the bitmap's actual
        /// size, so changing this alters the preview size and the size of one arrow-key step, not
        /// the stored fractions.
        /// </summary>
        private const int ImgW = 840;       // largura de exibição das páginas

        /// <summary>
        /// Written by the OK button's handler; callers read these after the dialog returns
        /// DialogResult.OK.
        /// </summary>
        public SealPlace Result;
        public bool ApplyToRest;

        private readonly PdfPreview preview;
        private readonly List<PageGeo> geos;
        private readonly string holder;
        /// <summary>
        /// Not set by the constructor. DrawSeal reads it on every paint, so assigning it before the
        /// dialog is shown makes the document line appear from the first frame.
        /// </summary>
        public string HolderDoc;
        /// <summary>
        /// Computed once from UtcNow, so the preview shows the same time for the dialog's whole
        /// lifetime.
        /// </summary>
        private readonly string whenText;
        private Bitmap img;
        private Bitmap logo;
        /// <summary>
        /// 0-based, while SealPlace.Page is 1-based, which is why every comparison adds 1.
        /// </summary>
        private int pageIdx;
        /// <summary>
        /// Replaced by a new SealPlace on each click, drag or move, never mutated, so the initial
        /// object passed in is left unchanged.
        /// </summary>
        private SealPlace placed;
        /// <summary>
        /// dragging spans a press-to-release that draws a new box; moving spans one that carries
        /// the existing seal. OnDown sets only one of them per press.
        /// </summary>
        private bool dragging;
        private bool moving;
        /// <summary>
        /// Cursor offset inside the seal at the press, so the grabbed point stays under the pointer
        /// instead of the corner jumping to it.
        /// </summary>
        private Point moveGrab;
        private Point dragFrom;
        private Point dragTo;

        private readonly Panel scroll = new Panel();
        private readonly PictureBox pic = new PictureBox();
        private readonly Label pageLbl = new Label();
        private readonly Button prevB = new Button();
        private readonly Button nextB = new Button();
        private readonly Button okBtn = new Button();
        private readonly CheckBox sameChk = new CheckBox();
        private readonly Label hint = new Label();

        public PlaceDialog(PdfPreview preview, List<PageGeo> geos, string fileName, string holder,
            bool offerSame, SealPlace initial)
        {
            this.preview = preview;
            this.geos = geos;
            this.holder = holder;
            whenText = Seal.WhenText(DateTime.UtcNow);
            placed = initial;
            // Clamps initial.Page into 1..geos.Count and converts it to 0-based: Page 7 with 5
            // pages gives min(7,5)-1 = 4, and Page 0 gives max(0,-1) = 0.
            pageIdx = initial != null ? Math.Max(0, Math.Min(initial.Page, geos.Count) - 1) : 0;

            Text = "Onde fica o selo da assinatura";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;

            // a janela cabe na tela: entre 480 e 740 de altura
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            // For example, a working area 900 high gives 840, which is capped to 740; one 500 high
            // gives 440, which is raised to 480.
            int clientH = Math.Max(480, Math.Min(740, wa.Height - 60));
            ClientSize = new Size(920, clientH);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            Label topLbl = new Label
            {
                Left = 16, Top = 10, Width = 888, Height = 40,
                Text = "Clique no documento onde o selo da assinatura deve ficar (ou arraste para escolher também o tamanho).\nArquivo: " + fileName
            };

            prevB.Text = "◀  Página anterior";
            prevB.Left = 16; prevB.Top = 54; prevB.Width = 130; prevB.Height = 28;
            nextB.Text = "Próxima página  ▶";
            nextB.Left = 154; nextB.Top = 54; nextB.Width = 130; nextB.Height = 28;
            pageLbl.Left = 296; pageLbl.Top = 59; pageLbl.Width = 220; pageLbl.Height = 20;
            hint.Left = 520; hint.Top = 59; hint.Width = 384; hint.Height = 20;
            hint.TextAlign = ContentAlignment.MiddleRight;
            hint.ForeColor = Color.FromArgb(90, 100, 120);
            hint.Text = "Arraste o selo para ajustar (ou use as setas).";
            prevB.Click += (s, e) => Go(pageIdx - 1);
            nextB.Click += (s, e) => Go(pageIdx + 1);

            scroll.Left = 16; scroll.Top = 90; scroll.Width = 888;
            // Leaves 90 px above for the header and 92 px below for the checkbox and buttons; with
            // clientH 740 the panel is 558 high.
            scroll.Height = clientH - 90 - 92;
            scroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            scroll.AutoScroll = true;
            scroll.BackColor = Color.FromArgb(226, 229, 236);
            scroll.BorderStyle = BorderStyle.FixedSingle;

            pic.Left = 20; pic.Top = 10;
            pic.SizeMode = PictureBoxSizeMode.Normal;
            pic.Cursor = Cursors.Cross;
            pic.MouseDown += OnDown;
            pic.MouseMove += OnMove;
            pic.MouseUp += OnUp;
            pic.Paint += OnPaint;
            scroll.Controls.Add(pic);

            sameChk.Text = "Usar esta mesma posição nos próximos arquivos";
            sameChk.Left = 16; sameChk.Top = clientH - 78;
            sameChk.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            sameChk.Width = 420; sameChk.Height = 22;
            sameChk.Visible = offerSame;

            okBtn.Text = "Assinar com o selo aqui";
            okBtn.Left = 16; okBtn.Top = clientH - 48; okBtn.Width = 200; okBtn.Height = 36;
            okBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            okBtn.BackColor = Color.FromArgb(29, 78, 216);
            okBtn.ForeColor = Color.White;
            okBtn.FlatStyle = FlatStyle.Flat;
            okBtn.FlatAppearance.BorderSize = 0;
            okBtn.Font = new Font("Segoe UI Semibold", 9.5f);
            // Disabled until something is placed; OnUp enables it after the first click or drag.
            okBtn.Enabled = placed != null;
            okBtn.Click += (s, e) =>
            {
                Result = placed;
                ApplyToRest = sameChk.Checked;
                DialogResult = DialogResult.OK;
            };

            Button cancelB = new Button
            {
                Text = "Cancelar", Left = 804, Top = clientH - 48, Width = 100, Height = 36,
                DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            // Lets Esc close the form with DialogResult.Cancel, the same result the button's own
            // DialogResult gives.
            CancelButton = cancelB;

            Controls.AddRange(new Control[] { topLbl, prevB, nextB, pageLbl, hint, scroll, sameChk, okBtn, cancelB });

            // The logo is loaded once and kept until OnFormClosed disposes it.
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("PelroTor.stamp-logo.png"))
            {
                logo = new Bitmap(st);
            }
        }

        // Modo "reservar lugar": marca onde a pessoa k de n vai assinar.
        public void SetPendingMode(int k, int n, string fileName)
        {
            Text = "Onde fica a assinatura da pessoa " + k + " de " + n;
            // Finds the instruction label by the prefix the constructor gives it, so a second call
            // leaves that label as the first call set it while still updating the title, hint and
            // button.
            foreach (Control c in Controls)
            {
                Label lbl = c as Label;
                if (lbl != null && lbl.Text.StartsWith("Clique no documento", StringComparison.Ordinal))
                {
                    lbl.Text = "Marque onde a pessoa " + k + " de " + n +
                        " vai assinar (clique, ou arraste para escolher também o tamanho).\nArquivo: " + fileName;
                }
            }
            hint.Text = "Arraste o quadro para ajustar (ou use as setas).";
            okBtn.Text = "Reservar este lugar";
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            BringToFront();
            // The first page is rendered only once the window is shown and brought forward.
            ShowPage();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (img != null)
            {
                img.Dispose();
            }
            if (logo != null)
            {
                logo.Dispose();
            }
        }

        private void Go(int idx)
        {
            // Out-of-range indexes are ignored, which also guards against the page buttons being
            // clicked at either end.
            if (idx < 0 || idx >= geos.Count)
            {
                return;
            }
            pageIdx = idx;
            ShowPage();
        }

        private void ShowPage()
        {
            UseWaitCursor = true;
            // Pumps messages so the wait cursor is painted before the render blocks the UI thread.
            Application.DoEvents();
            try
            {
                // The new bitmap is rendered before the old one is released, so if Render throws,
                // the message box appears and the previous bitmap stays in place.
                Bitmap bmp = preview.Render(pageIdx, ImgW);
                if (img != null)
                {
                    // The PictureBox is detached from the old bitmap before it is disposed, so it
                    // is never asked to paint a disposed image.
                    pic.Image = null;
                    img.Dispose();
                }
                img = bmp;
                pic.Image = img;
                // With SizeMode Normal and the box sized to the bitmap, mouse coordinates equal
                // bitmap pixels, which every fraction conversion depends on.
                pic.Size = img.Size;
                scroll.AutoScrollPosition = new Point(0, 0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Não foi possível mostrar a página.\n\n" + ex.Message,
                    "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            finally
            {
                UseWaitCursor = false;
            }
            pageLbl.Text = "Página " + (pageIdx + 1) + " de " + geos.Count;
            prevB.Enabled = pageIdx > 0;
            nextB.Enabled = pageIdx < geos.Count - 1;
            pic.Invalidate();
        }

        // O selo colocado, em pixels da imagem exibida (vazio se não está nesta página).
        private Rectangle PlacedPixels()
        {
            // Empty when nothing is placed, before the first render, or when the seal is on
            // another page. Callers test IsEmpty, so a seal on another page can't be grabbed or
            // nudged.
            if (placed == null || img == null || placed.Page != (pageIdx + 1))
            {
                return Rectangle.Empty;
            }
            // Example: U0 0.5 and U1 0.75 on an 840-wide image give X 420 and Width 210.
            return new Rectangle(
                (int)Math.Round(placed.U0 * img.Width), (int)Math.Round(placed.V0 * img.Height),
                (int)Math.Round((placed.U1 - placed.U0) * img.Width),
                (int)Math.Round((placed.V1 - placed.V0) * img.Height));
        }

        private void MovePlacedTo(int x, int y)
        {
            // Keeps the width and height and clamps only the top-left corner so the box stays
            // inside 0..1. For example, w = 0.25 and x = 700 of 840 gives 0.833, which is clamped
            // to 0.75.
            double w = placed.U1 - placed.U0;
            double h = placed.V1 - placed.V0;
            double u0 = Clamp((double)x / img.Width, 0, 1 - w);
            double v0 = Clamp((double)y / img.Height, 0, 1 - h);
            SealPlace sp = new SealPlace();
            sp.Page = placed.Page;
            sp.U0 = u0; sp.V0 = v0; sp.U1 = u0 + w; sp.V1 = v0 + h;
            placed = sp;
            pic.Invalidate();
        }

        private void OnDown(object s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || img == null)
            {
                return;
            }
            Rectangle pr = PlacedPixels();
            // A press inside the drawn seal grabs it; anywhere else starts a new box that replaces
            // the old placement on release, even if that placement is on another page.
            if (!pr.IsEmpty && pr.Contains(e.Location))
            {
                // pegou o selo: arrasta sem mudar o tamanho
                moving = true;
                moveGrab = new Point(e.X - pr.X, e.Y - pr.Y);
                pic.Cursor = Cursors.SizeAll;
                return;
            }
            dragging = true;
            dragFrom = dragTo = e.Location;
        }

        private void OnMove(object s, MouseEventArgs e)
        {
            if (moving)
            {
                // Subtracting moveGrab keeps the grabbed point under the cursor.
                MovePlacedTo(e.X - moveGrab.X, e.Y - moveGrab.Y);
                return;
            }
            if (!dragging)
            {
                Rectangle pr = PlacedPixels();
                // When the button isn't held, the cursor shows whether a press would move the seal
                // or draw a new box.
                pic.Cursor = !pr.IsEmpty && pr.Contains(e.Location) ? Cursors.SizeAll : Cursors.Cross;
                return;
            }
            dragTo = e.Location;
            pic.Invalidate();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // setas movem o selo (1 px de tela; Shift = 10 px) – ajuste fino depois de
            // arrastar, que o mouse inteiro não permite
            Keys k = keyData & Keys.KeyCode;
            // Arrows are consumed only when the seal is on the current page and neither Ctrl nor
            // Alt is held; otherwise they fall through to normal key handling such as focus
            // navigation.
            Rectangle pr = PlacedPixels();
            if (!pr.IsEmpty && (k == Keys.Left || k == Keys.Right || k == Keys.Up ||
                k == Keys.Down) && (keyData & (Keys.Control | Keys.Alt)) == 0)
            {
                int step = (keyData & Keys.Shift) != 0 ? 10 : 1;
                int dx = k == Keys.Right ?  step : (k == Keys.Left ? -step : 0);
                int dy = k == Keys.Down  ?  step : (k == Keys.Up   ? -step : 0);
                // Steps are in image pixels from the rounded rectangle, so Shift+Right on an
                // 840-wide page adds 10/840 to U0, less any clamping at the edge.
                MovePlacedTo(pr.X + dx, pr.Y + dy);
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private static double Clamp(double v, double lo, double hi)
        {
            // If hi is below lo, Max runs last and returns lo, so a seal wider than the page is
            // pinned to 0.
            return Math.Max(lo, Math.Min(hi, v));
        }

        private void OnUp(object s, MouseEventArgs e)
        {
            if (moving)
            {
                moving = false;
                // Stays SizeAll because the pointer is still over the seal after the move.
                pic.Cursor = Cursors.SizeAll;         // continua "na mão" — solto, fica lá
                return;
            }

            // A release with no box being drawn, such as one after a press that started before an
            // image existed, is ignored.
            if (!dragging || img == null)
            {
                return;
            }

            dragging = false;

            dragTo = e.Location;
            PageGeo g = geos[pageIdx];
            double wd = img.Width, hd = img.Height;
            double u0, u1, v0, v1;
            // Movement under 8 px on both axes counts as a click. It places a default-size seal
            // centered on the click, sized by the ratio of Seal.DefaultW/DefaultH to the page's
            // DispW/DispH. For example, a width ratio of 0.3 clicked at x = 100 of 840 gives cx ≈
            // 0.119 and u0 ≈ -0.031, which is clamped to 0, so u1 is 0.3.
            if (Math.Abs(dragTo.X - dragFrom.X) < 8 && Math.Abs(dragTo.Y - dragFrom.Y) < 8)
            {
                // clique só: o SELO no tamanho CERTO (mesma escala de exibição das páginas),
                // com o CENTRO em onde foi clicado
                double sW = Seal.DefaultW / g.DispW, sH = Seal.DefaultH / g.DispH;
                double cx = dragTo.X / wd, cy = dragTo.Y / hd;
                u0 = Clamp(cx - sW / 2, 0, 1 - sW);
                v0 = Clamp(cy - sH / 2, 0, 1 - sH);
                u1 = u0 + sW;
                v1 = v0 + sH;
            }
            else
            {
                // The box is taken from the min and max corners, so it can be dragged in any
                // direction, and it is clamped to the page.
                u0 = Clamp(Math.Min(dragFrom.X, dragTo.X) / wd, 0, 1);
                u1 = Clamp(Math.Max(dragFrom.X, dragTo.X) / wd, 0, 1);
                v0 = Clamp(Math.Min(dragFrom.Y, dragTo.Y) / hd, 0, 1);
                v1 = Clamp(Math.Max(dragFrom.Y, dragTo.Y) / hd, 0, 1);
                // não encolhe além do que cabem os dizeres
                double minW = 80.0 / g.DispW, minH = 22.0 / g.DispH;
                if (u1 - u0 < minW) u1 = Math.Min(1, u0 + minW);
                if (v1 - v0 < minH) v1 = Math.Min(1, v0 + minH);
                if (u1 - u0 < minW) u0 = u1 - minW;
                if (v1 - v0 < minH) v0 = v1 - minH;
            }

            // A new placement always belongs to the page currently shown and replaces any earlier
            // one.
            SealPlace sp = new SealPlace();
            sp.Page = pageIdx + 1;
            sp.U0 = u0; sp.U1 = u1; sp.V0 = v0; sp.V1 = v1;
            placed = sp;
            okBtn.Enabled = true;
            pic.Invalidate();
        }

        private void OnPaint(object s, PaintEventArgs e)
        {
            if (img == null)
            {
                return;
            }

            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            // While a new box is being drawn, only its dashed outline is painted and the existing
            // seal is hidden.
            if (dragging)
            {
                Rectangle r = new Rectangle(Math.Min(dragFrom.X, dragTo.X),
                    Math.Min(dragFrom.Y, dragTo.Y),
                    Math.Abs(dragTo.X - dragFrom.X), Math.Abs(dragTo.Y - dragFrom.Y));
                using (Pen p = new Pen(Color.FromArgb(29, 78, 216), 2f)
                    { DashStyle = DashStyle.Dash })
                {
                    g.DrawRectangle(p, r);
                }
                return;
            }

            if (placed == null || placed.Page != (pageIdx + 1))
            {
                return;
            }

            // Unrounded floats are used here, so the drawn seal can differ by a pixel from the
            // rounded rectangle PlacedPixels uses for hit-testing.
            RectangleF r2 = new RectangleF(
                (float)(placed.U0 * img.Width), (float)(placed.V0 * img.Height),
                (float)((placed.U1 - placed.U0) * img.Width),
                (float)((placed.V1 - placed.V0) * img.Height));
            DrawSeal(g, r2);
        }

        // Desenho do selo da janela – só orientação; quem manda é o Seal.
        private void DrawSeal(Graphics g, RectangleF r)
        {
            // The seal is laid out on a 200×54 grid. k scales it to fit the box without
            // distortion, and ox/oy center it. For example, a 400×54 box gives k = min(2, 1) = 1
            // and ox = r.X + 100.
            float k = Math.Min(r.Width / 200f, r.Height / 54f);
            float ox = r.X + (r.Width - 200 * k) / 2f;       // o selo se ENCAIXA na caixa
            float oy = r.Y + (r.Height - 54 * k) / 2f;
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(245, 255, 255, 255)))
            {
                g.FillRectangle(fill, r);
            }
            using (Pen border = new Pen(Color.FromArgb(26, 77, 179), 2f))
            {
                g.DrawRectangle(border, r.X, r.Y, r.Width, r.Height);
            }

            // Upper-cased with pt-BR rules for display, while Seal.LayoutName still receives the
            // original holder text.
            string nm = holder.ToUpper(new System.Globalization.CultureInfo("pt-BR"));
            // o ponto-e-vírgula alinhado ao FIM REAL do texto (medido na fonte, sob o mesmo
            // algoritmo do assinador) – "OLHEIROS; CPF" não sobrepõe o ";"
            Seal.NameLayout lay = Seal.LayoutName(holder, HolderDoc);
            float nameSize = (float)lay.NameSize;
            DrawLine(g, "ASSINADO DIGITALMENTE - ICP-BRASIL", ox + 6 * k, oy + 6.2f * k, 6 * k,
                true, Color.FromArgb(26, 77, 179));
            DrawLine(g, nm, ox + 6 * k, oy + (24f - nameSize * 0.8f) * k, nameSize * k, true,
                Color.FromArgb(5, 13, 38));
            // The document line is drawn only when HolderDoc is non-empty and the layout places it
            // beside the name or on top. DocX comes from the layout, and DocY is measured up from
            // the bottom of the 54-unit grid.
            if (!string.IsNullOrEmpty(HolderDoc) && (lay.DocBesideName || lay.DocOnTop))
            {
                // CPF do mesmo tamanho, desde o fim do ponto-e-vírgula: na linha de baixo
                // ou, se couber nela, na MESMA linha
                DrawLine(g, HolderDoc, ox + (float)lay.DocX * k, oy + (54f - (float)lay.DocY - 4.8f) * k, 6 * k,
                     false, Color.FromArgb(77, 77, 102));
            }
            DrawLine(g, "Assinador GALVENIA - " + whenText, ox + 6 * k, oy + 29.7f * k, 6 * k, false,
                Color.FromArgb(77, 77, 102));
            DrawLine(g, "A conformidade com a assinatura pode ser verificada em:", ox + 6 * k,
                oy + 38.5f * k, 5 * k, false, Color.FromArgb(115, 115, 140));
            DrawLine(g, Seal.VerifyUrl, ox + 6 * k, oy + 45.5f * k, 5 * k,
                false, Color.FromArgb(26, 77, 179));
            // The logo keeps a 3.75:1 aspect, is 40 units wide, and has its bottom edge at y 49.
            float logoW = 40 * k;
            float logoH = logoW / 3.75f;
            g.DrawImage(logo, ox + 154 * k, oy + 49 * k - logoH, logoW, logoH);
        }

        private static void DrawLine(Graphics g, string text, float x, float y, float px,
            bool bold, Color c)
        {
            // Text smaller than 3 px is skipped, so a very small box shows only the frame and the
            // logo.
            if (px < 3)
            {
                return;
            }
            // A font and a brush are created and disposed for each line on every paint, measured
            // in pixels so the sizes follow k directly.
            using (Font f = new Font("Arial", px, bold ? FontStyle.Bold : FontStyle.Regular,
                GraphicsUnit.Pixel))
            using (SolidBrush b = new SolidBrush(c))
            {
                g.DrawString(text, f, b, x, y);
            }
        }
    }

    // Assinatura: o nome de quem assina e se o GALVENIA acrescentou a folha de conformidade.
    internal sealed class SignResult
    {
        /// <summary>
        /// Plain public fields with no logic; nothing shown here reads or checks these values.
        /// </summary>
        public string Input;
        public string Output;
        public string Error;
        public string Holder;
        public string Issuer;
        public string CertSerial;
        public string Sha256;
        public DateTime When;
        public DateTime CertValidUntil;
        public long Size;
        public int SealPage;
        public bool SheetAdded;
        public string SheetSkipped;
        public int Pages;
        public string ReportPath;
        public int Reserved;
        public int IntoIndex;
        public bool FooterAdded;
    }
}
