/*
 * Runs the signing window: PDFs picked in a file dialog or dropped on the form go to SignFiles,
 * which checks the free quota, scans each file for existing signatures and reserved fields, asks
 * for the signing mode, the certificate and the seal place for each file, then signs and writes
 * every output. Progress goes to the log box through Say. signBtn.Enabled serves as the "not
 * signing" flag that drops, StartChoose, RetryChoose and ResetView all check. The choosing flag
 * separately blocks a second file dialog. A user close only hides the form, and Bring resets the
 * view before showing it again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace PelroTor
{
    // Janela 'grande' do assinador: escolher os arquivos a assinar, ver a cota gratuita
    // restante, assinar (com log do que aconteceu) e abrir a pasta.
    internal sealed class MainWindow : Form
    {
        /// <summary>
        /// Say, ReportOfSignedFile and ResetView compare the log against its placeholder text
        /// literally, so that string must stay identical in every place.
        /// </summary>
        private readonly TextBox log = new TextBox();
        /// <summary>
        /// Besides starting a run, its Enabled state is read as "no batch is signing now": it is
        /// false from certificate choice until the end of SignFiles.
        /// </summary>
        private readonly Button signBtn = new Button();
        private readonly Button folderBtn = new Button();
        private readonly Label quotaLbl = new Label();
        private readonly Button reportBtn = new Button();
        private string lastFolder;
        /// <summary>
        /// Holds the last signed PDF or the last report, whichever came most recently; folderBtn is
        /// enabled from it and opens its folder.
        /// </summary>
        private string lastFile;
        /// <summary>
        /// True for the whole ChooseAndSign call, which includes the file dialog and the entire
        /// signing flow started from it.
        /// </summary>
        private bool choosing;

        public MainWindow()
        {
            Text = "Assinador GALVENIA";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(600, 430);
            MinimumSize = new Size(520, 400);
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;

            // Arrastar os arquivos para a janela também vale.
            AllowDrop = true;
            // Only file-list data gets the Copy effect; other data keeps the default None effect,
            // so no drop is delivered for it.
            DragEnter += (s, e) =>
            {
                if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
            };
            // Dropped paths go straight to SignFiles without the file dialog, and they are ignored
            // while a batch has the sign button disabled.
            DragDrop += (s, e) => { if (signBtn.Enabled) SignFiles((string[])e.Data.GetData(DataFormats.FileDrop)); };

            var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(2, 11, 31) };
            var logo = new PictureBox
            {
                Left = 16, Top = 13, Width = 48, Height = 48,
                SizeMode = PictureBoxSizeMode.Zoom,
                Image = IconImage(48)
            };
            var title = new Label
            {
                Text = "Assinador GALVENIA", Left = 74, Top = 14, Width = 400, Height = 30,
                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 15F)
            };
            var sub = new Label
            {
                Text = "Versão " + Program.Version + " · assinatura digital ICP-Brasil", Left = 76, Top = 46, Width = 400, Height = 18,
                ForeColor = Color.FromArgb(150, 175, 210)
            };
            head.Controls.AddRange(new Control[] { logo, title, sub });

            var intro = new Label
            {
                Text = "Assine PDFs com o seu certificado digital (A1 instalado ou A3 em token/cartão), direto neste computador. Os arquivos não saem daqui. São 5 assinaturas gratuitas sem cadastro; depois, crie a sua conta grátis no GALVENIA para continuar.",
                Left = 20, Top = 88, Width = 560, Height = 52,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            signBtn.Text = "Assinar PDF…";
            signBtn.Left = 20; signBtn.Top = 148; signBtn.Width = 200; signBtn.Height = 46;
            signBtn.Font = new Font("Segoe UI Semibold", 11F); signBtn.BackColor = Color.FromArgb(29, 78, 216); signBtn.ForeColor = Color.White; signBtn.FlatStyle = FlatStyle.Flat; signBtn.FlatAppearance.BorderSize = 0;
            signBtn.Click += (s, e) => ChooseAndSign();
            var drag = new Label
            {
                Text = "ou arraste os arquivos PDF para esta janela",
                Left = 232, Top = 162, Width = 340, Height = 20, ForeColor = Color.FromArgb(90, 100, 120)
            };

            quotaLbl.Left = 20; quotaLbl.Top = 200; quotaLbl.Width = 560; quotaLbl.Height = 20;
            quotaLbl.ForeColor = Color.FromArgb(29, 78, 216); quotaLbl.Font = new Font("Segoe UI Semibold", 9F);
            // Called here so the quota label already has text before the form is first shown.
            UpdateQuota();

            var resultLbl = new Label { Text = "Resultado", Left = 20, Top = 226, Width = 200, Height = 18, Font = new Font("Segoe UI Semibold", 9F) };
            log.Left = 20; log.Top = 246; log.Width = 560; log.Height = 118;
            log.Multiline = true; log.ReadOnly = true; log.ScrollBars = ScrollBars.Vertical;
            log.BackColor = Color.FromArgb(248, 249, 252);
            log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            log.Text = "Nenhum arquivo assinado ainda.";

            var where = new Label
            {
                Text = "O arquivo assinado é salvo na pasta Downloads, com “_assinado” no nome. O original não é alterado.",
                Left = 20, Top = 372, Width = 560, Height = 18, ForeColor = Color.FromArgb(90, 100, 120),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            folderBtn.Text = "Abrir a pasta"; folderBtn.Left = 20; folderBtn.Top = 394; folderBtn.Width = 120; folderBtn.Height = 28; folderBtn.Enabled = false;
            folderBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            // lastFile can be null only before the first output or report; the button stays
            // disabled until then anyway.
            folderBtn.Click += (s, e) => { if (lastFile != null) ResultDialog.ShowInFolder(lastFile); };
            var closeBtn = new Button { Text = "Fechar", Left = 480, Top = 394, Width = 100, Height = 28, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            // Fechar hides instead of closing, so the same form instance and its state stay alive
            // for later Bring calls.
            closeBtn.Click += (s, e) => Hide();

            reportBtn.Text = "Relatório de assinaturas…"; reportBtn.Left = 150; reportBtn.Top = 394; reportBtn.Width = 190; reportBtn.Height = 28;
            reportBtn.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            reportBtn.Click += (s, e) => ReportOfSignedFile();

            Controls.AddRange(new Control[] { head, intro, signBtn, drag, quotaLbl, resultLbl, log, where, folderBtn, reportBtn, closeBtn });
        }

        /// <summary>
        /// Entry point for opening the chooser at the Downloads folder. If a result dialog is still
        /// on screen, it is closed and the chooser is started by RetryChoose's timer rather than
        /// directly.
        /// </summary>
        public void StartChoose()
        {
            // Se um resultado aberto ainda estiver aparecendo, fecha antes de abrir o seletor.
            var open = ResultDialog.Open;
            if (open != null && !open.IsDisposed)
            {
                try { open.Close(); } catch (Exception) { }
                RetryChoose(12);
                return;
            }
            // A chooser is already open, so the window is only raised for the user to see it.
            if (choosing) { Bring(); return; }
            // While a batch is signing, the button is disabled and the request is silently
            // dropped.
            if (signBtn.Enabled) ChooseAndSign(Program.DownloadsFolder());
        }

        /// <summary>
        /// Polls every 300 ms for up to `left` ticks, so with 12 it gives up after about 3.6
        /// seconds. The lambda captures `left`, so each decrement persists across ticks.
        /// </summary>
        private void RetryChoose(int left)
        {
            var t = new Timer { Interval = 300 };
            t.Tick += (s, e) =>
            {
                // The timer is stopped and disposed before the modal chooser runs, so no further
                // tick can start a second chooser while the first is open.
                if (signBtn.Enabled && !choosing) { t.Stop(); t.Dispose(); ChooseAndSign(Program.DownloadsFolder()); }
                else if (--left <= 0) { t.Stop(); t.Dispose(); }
            };
            t.Start();
        }

        /// <summary>
        /// A hidden window is reset before showing. TopMost is switched on and back off to lift the
        /// window above others without leaving it pinned on top.
        /// </summary>
        public void Bring()
        {
            if (!Visible) { ResetView(); Show(); }
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            TopMost = true;
            Activate();
            BringToFront();
            TopMost = false;
        }

        /// <summary>
        /// The first real line replaces the placeholder. DoEvents lets the log repaint during the
        /// long synchronous signing loop, and it also lets other queued window messages run at that
        /// moment.
        /// </summary>
        private void Say(string line)
        {
            if (log.Text == "Nenhum arquivo assinado ainda.") log.Text = "";
            log.AppendText(line + "\r\n");
            Application.DoEvents();
        }

        /// <summary>
        /// Used by the button: with a null directory, the dialog opens wherever it defaults to.
        /// </summary>
        private void ChooseAndSign()
        {
            ChooseAndSign(null);
        }

        /// <summary>
        /// A reentrant call returns at once. The finally clears the flag even when the flow returns
        /// early or throws, so the chooser can always be opened again.
        /// </summary>
        private void ChooseAndSign(string initialDir)
        {
            if (choosing) return;
            choosing = true;
            try { ChooseAndSignCore(initialDir); }
            finally { choosing = false; }
        }

        private void ChooseAndSignCore(string initialDir)
        {
            using (var dlg = new OpenFileDialog())
            {
                // The start folder is applied only when it exists; otherwise the dialog keeps its
                // own default.
                if (initialDir != null && Directory.Exists(initialDir)) dlg.InitialDirectory = initialDir;
                dlg.Title = "Escolha o(s) PDF(s) a assinar";
                dlg.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                dlg.Multiselect = true;
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // Signing runs inside the using block, so the dialog object lives and choosing
                // stays true until the whole batch is finished.
                SignFiles(dlg.FileNames);
            }
        }

        // Assina cada PDF com o certificado escolhido, na ordem em que foram escolhidos.
        // O que passar do teto gratuito não é assinado em silêncio:
        // avisa na hora quantos serão deixados para trás.
        private void SignFiles(string[] paths)
        {
            // A null array is treated as empty. Only existing files ending in .pdf in any case are
            // kept, in their original order: "a.PDF" stays, while "b.txt" or a path that no longer
            // exists is dropped.
            var pdfs = (paths ?? new string[0]).Where(p => p.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(p)).ToArray();
            if (pdfs.Length == 0) { MessageBox.Show(this, "Escolha arquivos PDF.", "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // With no free signatures left, the quota dialog is shown, the label is refreshed and
            // nothing is signed.
            int remaining = Quota.Remaining();
            if (remaining <= 0)
            {
                QuotaDialog.ShowFor(this, false);
                UpdateQuota();
                return;
            }

            // Example: 3 remaining and 5 chosen means the user is asked, and OK keeps the first 3
            // in selection order, while Cancel stops with nothing signed.
            if (pdfs.Length > remaining)
            {
                var answer = MessageBox.Show(this,
                    "Você tem " + remaining + " assinatura(s) gratuita(s) restante(s) e escolheu " + pdfs.Length + " arquivos.\n\nSerão assinados só os " + remaining + " primeiros. Continuar?",
                    "Assinador GALVENIA", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (answer != DialogResult.OK) return;
                pdfs = pdfs.Take(remaining).ToArray();
            }

            // Vê antes, em cada PDF, se já está assinado e quantos lugares de assinatura
            // reservados ele tem.
            int alreadySigned = 0, maxPending = 0;
            // Each entry starts as an empty list, so later code can read Count even for a file
            // whose read or parse fails.
            var pendings = new List<PendingField>[pdfs.Length];
            for (int i = 0; i < pdfs.Length; i++)
            {
                pendings[i] = new List<PendingField>();
                // An unreadable file is skipped silently here and only counts toward nothing.
                // alreadySigned counts files with at least one signature, and maxPending is the
                // largest number of reserved fields in any single file; both feed the mode dialog.
                try
                {
                    var bytes = File.ReadAllBytes(pdfs[i]);
                    if (SignatureReader.Count(bytes) > 0) { alreadySigned++; }
                    pendings[i] = PendingFields.Find(new PdfFile(bytes));
                    maxPending = Math.Max(maxPending, pendings[i].Count);
                }
                catch (Exception) { }
            }

            // Conta os PDFs já assinados que não têm a folha do GALVENIA nem lugar reservado.
            var priorCounts = new int[pdfs.Length];
            // Counts files that already carry signatures but have neither an existing sheet nor a
            // reserved field; only these trigger the question about adding a sheet to a document
            // someone else signed. priorCounts keeps each file's signature count for SheetInfo and
            // the report decision.
            int signedNoSheet = 0;
            for (int i = 0; i < pdfs.Length; i++)
            {
                try
                {
                    var bytes = File.ReadAllBytes(pdfs[i]);
                    priorCounts[i] = SignatureReader.Count(bytes);
                    if (priorCounts[i] > 0 && !SignatureSheet.HasSheet(bytes) && pendings[i].Count == 0) signedNoSheet++;
                }
                catch (Exception) { }
            }

            // The defaults are replaced only on OK; cancelling the mode dialog ends the run before
            // any certificate is chosen.
            var sheetMode = SignMode.NoManifest;
            // Number of additional signers whose seal places get reserved in OthersAfter mode.
            int others = 1;
            using (var modeDlg = new SignModeDialog(pdfs.Length, alreadySigned, maxPending))
            {
                if (modeDlg.ShowDialog(this) != DialogResult.OK) return;
                sheetMode = modeDlg.Mode;
                others = modeDlg.OthersCount;
            }

            // Em arquivo que já tem outra pessoa assinando, a folha do GALVENIA alteraria o que ela assinou.
            bool sheetOnSigned = false;
            // Asked only when a sheet mode was chosen and at least one file qualifies. Yes sets
            // sheetOnSigned, No leaves those files unchanged and produces a separate report later,
            // and Cancel stops the run.
            if (sheetMode != SignMode.NoManifest && signedNoSheet > 0)
            {
                var answer = MessageBox.Show(this,
                    (signedNoSheet == 1 ? "Este documento já tem assinatura de outra pessoa." : signedNoSheet + " documentos já têm assinatura de outras pessoas.") +
                    "\n\nIncluir a folha de assinatura e o rodapé do GALVENIA muda o documento: a assinatura anterior continua lá, mas alguns leitores (como o Adobe) podem mostrá-la como “alterada depois de assinada”.\n\nSim: incluir a folha e o rodapé mesmo assim.\nNão: não mexer no documento; o manifesto sai em um relatório à parte.",
                    "Assinador GALVENIA", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (answer == DialogResult.Cancel) return;
                sheetOnSigned = answer == DialogResult.Yes;
            }

            // With no candidate certificate, the run stops with a warning before any file is
            // touched.
            var certs = Server.Candidates();
            if (certs.Count == 0)
            {
                MessageBox.Show(this, "Nenhum certificado de assinatura válido foi encontrado neste computador.\n\nSe o seu é em token ou cartão, conecte-o e instale o driver do fabricante.",
                    "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            X509Certificate2 cert = null;
            // The prompt names the file when there is one PDF and gives the count otherwise.
            using (var dlg = new ChooseDialog(certs, null, pdfs.Length == 1
                ? "Escolha o certificado digital que vai assinar o arquivo\n“" + Path.GetFileName(pdfs[0]) + "”:"
                : "Escolha o certificado digital que vai assinar os " + pdfs.Length + " arquivos:"))
                if (dlg.ShowDialog(this) == DialogResult.OK) cert = dlg.Chosen;
            // Cancelling the chooser leaves cert null and ends the run.
            if (cert == null) return;

            // From here the button stays disabled; the finally re-enables it and clears the wait
            // cursor, including on the cancel returns inside the placement loop.
            signBtn.Enabled = false;
            try
            {
                var chainDer = Program.ChainDer(cert);
                string holder = Program.HolderName(cert);
                Say("Certificado: " + holder);
                // These arrays run parallel to pdfs: seals holds this signer's place, readErr
                // marks files that failed during placement, staged holds places reserved for later
                // signers, and pend holds the reserved field to sign into.
                var seals = new SealPlace[pdfs.Length];
                var readErr = new bool[pdfs.Length];
                // common and pendingCol keep a placement marked "apply to rest", and the following
                // files reuse it without opening a dialog.
                SealPlace common = null;
                var staged = new List<SealPlace>[pdfs.Length];
                var pend = new PendingField[pdfs.Length];
                List<SealPlace> pendingCol = null;

                for (int i = 0; i < pdfs.Length; i++)
                {
                    // An exception in one file's placement is logged, marks readErr and moves on
                    // to the next file; a cancel instead returns and drops the whole batch.
                    try
                    {
                        List<PageGeo> geos;
                        {
                            var pdoc = new PdfFile(File.ReadAllBytes(pdfs[i]));
                            geos = Seal.ListPages(pdoc);
                            // Yes signs into the first reserved field and skips placement, No
                            // falls through to manual placement, and Cancel aborts everything.
                            if (pendings[i].Count > 0)
                            {
                                var next = pendings[i][0];
                                var ask = MessageBox.Show(this,
                                    "Este documento (" + Path.GetFileName(pdfs[i]) + ") tem " + pendings[i].Count + " lugar(es) de assinatura reservado(s) pelo primeiro assinante.\n\n" +
                                    "Assinar no próximo lugar livre (página " + next.Page + ")?\n\n" +
                                    "Sim: a sua assinatura entra ali.\nNão: você escolhe outro lugar para o seu selo.",
                                    "Assinador GALVENIA", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                                if (ask == DialogResult.Cancel) { Say("Assinatura cancelada."); return; }
                                if (ask == DialogResult.Yes) { pend[i] = next; continue; }
                            }

                            if (common != null)
                            {
                                // Page numbers are clamped to this file's page count: a common
                                // page 5 on a 3-page file becomes page 3. The U/V fractions are
                                // copied unchanged.
                                seals[i] = new SealPlace { Page = Math.Min(common.Page, geos.Count), U0 = common.U0, V0 = common.V0, U1 = common.U1, V1 = common.V1 };
                                if (sheetMode == SignMode.OthersAfter && pendingCol != null)
                                    staged[i] = pendingCol.Select(c => new SealPlace { Page = Math.Min(c.Page, geos.Count), U0 = c.U0, V0 = c.V0, U1 = c.U1, V1 = c.V1 }).ToList();
                                continue;
                            }

                            // A fresh PdfFile was parsed above for geos, and the preview opens the
                            // file from its path.
                            PdfPreview preview = null;
                            try { preview = new PdfPreview(pdfs[i]); }
                            catch (Exception oe)
                            {
                                // Sem a prévia não dá para escolher o lugar; em vez de bloquear o assinador inteiro,
                                // cai num padrão fixo: última página do documento, canto inferior direito.
                                Log.Write("avulso: sem prévia de " + pdfs[i] + ": " + oe.Message);
                                var geo = geos[geos.Count - 1];
                                // sw and sh are the default seal size as fractions of the last
                                // page's display size. The seal's (U1, V1) corner is fixed at
                                // (0.95, 0.96).
                                double sw = Seal.DefaultW / geo.DispW, sh = Seal.DefaultH / geo.DispH;
                                seals[i] = new SealPlace { Page = geos.Count, U1 = 0.95, V1 = 0.96, U0 = 0.95 - sw, V0 = 0.96 - sh };
                                if (sheetMode == SignMode.OthersAfter)
                                {
                                    staged[i] = new List<SealPlace>();
                                    // Reserved slots stack with a step of sh + 0.02. With sh =
                                    // 0.1, this signer gets V 0.86–0.96, k=1 gets 0.74–0.84 and
                                    // k=2 gets 0.62–0.72.
                                    for (int k = 1; k <= others; k++)
                                        staged[i].Add(new SealPlace { Page = geos.Count, U1 = 0.95, U0 = 0.95 - sw, V1 = 0.96 - k * (sh + 0.02), V0 = 0.96 - k * (sh + 0.02) - sh });
                                }
                                Say(Path.GetFileName(pdfs[i]) + ": não consegui mostrar o documento; o selo foi colocado no canto inferior direito da última página.");
                                continue;
                            }
                            // The preview is disposed together with the placement dialog. The
                            // fifth argument is true for every file except the last.
                            using (preview)
                            using (var place = new PlaceDialog(preview, geos, Path.GetFileName(pdfs[i]), holder, i < pdfs.Length - 1, null))
                            {
                                place.HolderDoc = Program.HolderDoc(cert);
                                var okPlace = place.ShowDialog(this);
                                if (okPlace == DialogResult.Cancel) { Say("Assinatura cancelada."); return; }
                                seals[i] = place.Result;
                                // Only a non-null result marked ApplyToRest becomes the common
                                // place for later files.
                                if (place.Result != null && place.ApplyToRest) common = place.Result;

                                if (sheetMode == SignMode.OthersAfter)
                                {
                                    var col = new List<SealPlace>();
                                    // The current signer is person 1, so k runs from 2 to others +
                                    // 1: with others = 2, dialogs appear for persons 2 and 3 of 3.
                                    for (int k = 2; k <= others + 1; k++)
                                    {
                                        using (var dlgN = new PlaceDialog(preview, geos, Path.GetFileName(pdfs[i]), "PESSOA " + k + " DE " + (others + 1), false, null))
                                        {
                                            dlgN.SetPendingMode(k, others + 1, Path.GetFileName(pdfs[i]));
                                            if (dlgN.ShowDialog(this) == DialogResult.Cancel) { Say("Assinatura cancelada."); return; }
                                            col.Add(dlgN.Result);
                                        }
                                    }
                                    staged[i] = col;
                                    // Reserved places carry over to later files only when this
                                    // file's own seal was marked ApplyToRest.
                                    if (place.ApplyToRest) pendingCol = col;
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Say(Path.GetFileName(pdfs[i]) + ": " + ex.Message); readErr[i] = true; }
                }

                this.UseWaitCursor = true;
                int done = 0;
                var results = new List<SignResult>();
                // Uses the issuer's simple name and falls back to the full Issuer string when that
                // is null.
                var issuer = cert.GetNameInfo(X509NameType.SimpleName, true) ?? cert.Issuer;
                for (int i = 0; i < pdfs.Length; i++)
                {
                    var input = pdfs[i];
                    // Files that failed during placement get an error result without signing and
                    // do not use any quota.
                    if (readErr[i]) { results.Add(new SignResult { Input = input, Holder = holder, Error = "Não foi assinado (escolha ou leitura do arquivo não concluída)." }); continue; }
                    Say("Assinando " + Path.GetFileName(input) + " …");
                    // SealPage comes from the reserved field if one is used, else from the chosen
                    // seal, else 0. Reserved counts the places staged for others.
                    var r = new SignResult
                    {
                        Input = input, Holder = holder, Issuer = issuer, CertSerial = cert.SerialNumber, CertValidUntil = cert.NotAfter,
                        SealPage = pend[i] != null ? pend[i].Page : (seals[i] != null ? seals[i].Page : 0),
                        Reserved = staged[i] != null ? staged[i].Count : 0,
                        IntoIndex = pend[i] != null ? pend[i].Index : 0
                    };
                    try
                    {
                        // The sheet is wanted only in a manifest mode and never when signing into
                        // a reserved field. Expected is staged + 1 in OthersAfter (2 staged gives
                        // 3) and 1 otherwise. Sign fills Added, FooterAdded and SkippedReason,
                        // which are read back below.
                        var sheet = new SheetInfo { Enabled = sheetMode != SignMode.NoManifest && pend[i] == null, AllowOnSigned = sheetOnSigned, PriorSignatures = priorCounts[i], Expected = sheetMode == SignMode.OthersAfter && staged[i] != null ? staged[i].Count + 1 : 1, FileName = Path.GetFileName(input), Version = Program.Version };
                        var output = PdfSigner.Sign(File.ReadAllBytes(input), cert, chainDer, holder, seals[i], sheet, staged[i], pend[i]);
                        r.SheetAdded = sheet.Added; r.FooterAdded = sheet.FooterAdded;
                        r.SheetSkipped = sheetMode == SignMode.NoManifest ? "você escolheu assinar sem manifesto" : sheet.SkippedReason;
                        // The output goes to a separate path from Program.OutputPath, and the
                        // input file is only read.
                        var dest = Program.OutputPath(input);
                        File.WriteAllBytes(dest, output);
                        // Stored as UTC shifted by a fixed minus three hours, not converted
                        // through the machine's time zone.
                        r.When = DateTime.UtcNow.AddHours(-3);
                        r.Output = dest;

                        // Sem folha no documento, o manifesto sai em um relatório à parte.
                        if ((sheetMode == SignMode.NoManifest || sheet.Enabled && !sheetOnSigned && priorCounts[i] > 0) && !sheet.Added)
                        {
                            try
                            {
                                var rep = SignatureReport.Build(output, Path.GetFileName(dest), Program.Version);
                                if (rep != null) { var rp = Program.ReportPath(dest); File.WriteAllBytes(rp, rep); r.ReportPath = rp; Say("   relatório de assinaturas: " + rp); }
                            }
                            catch (Exception oe) { Log.Write("avulso: relatório: " + oe); Say("   não consegui gerar o relatório de assinaturas: " + oe.Message); }
                        }
                        r.Size = output.Length;
                        // Size and lowercase hex SHA-256 of the written bytes go into the result
                        // for ResultDialog.
                        using (var sha = System.Security.Cryptography.SHA256.Create()) r.Sha256 = BitConverter.ToString(sha.ComputeHash(output)).Replace("-", "").ToLowerInvariant();
                        Say("   pronto: " + dest);
                        lastFolder = Path.GetDirectoryName(dest);
                        lastFile = dest;
                        done++;
                        // Quota is used only after the output file was written, so a failed file
                        // costs nothing.
                        Quota.Add(1);
                        Log.Write("avulso: assinado " + input + " -> " + dest);
                    }
                    catch (Exception ex)
                    {
                        // The failed file still gets a result entry carrying its message, so the
                        // result dialog lists every chosen file.
                        r.Error = ex.Message;
                        Say("   não foi possível assinar: " + ex.Message);
                        Log.Write("avulso: falha em " + input + ": " + ex.Message);
                    }
                    results.Add(r);
                }
                Say(done + " de " + pdfs.Length + " arquivo(s) assinado(s).");
                // Enabled only when this or an earlier run produced a file or report.
                folderBtn.Enabled = lastFile != null;
                using (var res = new ResultDialog(results)) res.ShowDialog(this);
                UpdateQuota();
                // The quota dialog appears with true only when this batch signed at least one file
                // and used up the last free signature.
                if (done > 0 && Quota.Remaining() == 0) QuotaDialog.ShowFor(this, true);
            }
            finally { this.UseWaitCursor = false; signBtn.Enabled = true; }
        }

        // Gera o relatório de assinaturas de um PDF já assinado, salva ao lado e o abre.
        private void ReportOfSignedFile()
        {
            // A null report means the PDF has no signatures. Otherwise the report is saved at
            // Program.ReportPath beside the file and opened, and lastFile points at it so "Abrir a
            // pasta" shows the report.
            string path;
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Escolha o PDF assinado para gerar o relatório de assinaturas";
                dlg.Filter = "Arquivos PDF (*.pdf)|*.pdf";
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                path = dlg.FileName;
            }
            try
            {
                var rep = SignatureReport.Build(File.ReadAllBytes(path), Path.GetFileName(path), Program.Version);
                if (rep == null) { MessageBox.Show(this, "Este PDF não tem assinaturas digitais, então não há o que listar no relatório.", "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var dest = Program.ReportPath(path);
                File.WriteAllBytes(dest, rep);
                if (log.Text == "Nenhum arquivo assinado ainda.") log.Text = "";
                Say("Relatório de assinaturas: " + dest);
                lastFile = dest; folderBtn.Enabled = true;
                ResultDialog.OpenFile(dest);
            }
            catch (Exception ex) { Log.Write("relatório: " + ex); MessageBox.Show(this, "Não consegui gerar o relatório.\n\n" + ex.Message, "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void UpdateQuota()
        {
            // Shows "r of Limit" while any free signatures remain; at zero or below, it shows the
            // fixed message about creating an account instead.
            int r = Quota.Remaining();
            quotaLbl.Text = r > 0
                ? "Assinaturas gratuitas restantes: " + r + " de " + Quota.Limit
                : "As 5 assinaturas gratuitas acabaram. Crie a sua conta grátis no GALVENIA para continuar.";
        }

        /// <summary>
        /// Draws the app icon scaled into a transparent 32-bit bitmap of size × size. The icon is
        /// disposed here, while the returned bitmap belongs to the caller.
        /// </summary>
        internal static Bitmap IconImage(int size)
        {
            var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                using (var icon = Program.AppIcon(new Size(size, size)))
                    g.DrawIcon(icon, new Rectangle(0, 0, size, size));
            }
            return bmp;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a user close is turned into Hide; closes for other reasons, such as application
            // exit or Windows shutdown, proceed normally.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        // Ao reabrir a janela escondida, volta ao estado inicial.
        private void ResetView()
        {
            // Called from Bring on a hidden window; clears the log, last file, last folder and
            // folder button, and refreshes the quota.
            if (!signBtn.Enabled) return; // está assinando agora; não reseta no meio
            log.Text = "Nenhum arquivo assinado ainda.";
            lastFile = null;
            lastFolder = null;
            folderBtn.Enabled = false;
            UpdateQuota();
        }
    }
}
