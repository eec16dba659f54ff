/*
 * Shows the outcome of a signing batch as a window with one list row per SignResult, in the same
 * order as the results list. Selecting a row calls ShowDetails, which fills the read-only text box
 * and turns the action buttons on or off for that result. Current maps the selected row back to
 * its result by index, so the list and the results list must stay aligned. The static Open field
 * holds whichever dialog is currently shown. The static OpenFile and ShowInFolder helpers hand
 * paths to the Windows shell and report any failure in a warning box.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace PelroTor
{
    /// <summary>
    /// The confirmation dialog shown after signing, in plain language:
    /// what was signed, where the file was saved, what happened to the original, and help opening it back.
    /// </summary>
    internal sealed class ResultDialog : Form
    {
        // Text the customer can hand to the next signer (chat / e-mail) when the document still has
        // blank signature fields.
        public const string NextPeopleText =
            "Olá! Segue o documento para a sua assinatura digital (certificado ICP-Brasil). " +
            "Há um quadro reservado para você.\r\n\r\n" +
            "Como assinar:\r\n" +
            "1) No Adobe Reader (gratuito): clique no quadro azul reservado e assine com o seu " +
            "certificado digital; ou\r\n" +
            "2) Baixe o Assinador GALVENIA (gratuito) em https://downloads.example/assinador, abra o " +
            "arquivo, escolha “Só eu assino” e, quando perguntar, assine no próximo lugar livre." +
            "\r\n\r\nQuando terminar, devolva o arquivo assinado.";

        // The dialog currently shown, if any.
        public static ResultDialog Open;
        /// <summary>
        /// Open is set only once the dialog is shown, so a dialog that is built but never shown is
        /// never published.
        /// </summary>
        protected override void OnShown(System.EventArgs e) { base.OnShown(e); Open = this; }
        /// <summary>
        /// The reference check means that if a newer dialog has replaced Open, closing this older
        /// one leaves the newer reference in place.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e) { if (ReferenceEquals(Open, this)) Open = null; base.OnFormClosed(e); }

        /// <summary>
        /// Row i of the list view is built from results[i], and Current depends on that one-to-one
        /// order.
        /// </summary>
        private readonly System.Collections.Generic.List<SignResult> results;
        private readonly ListView list = new ListView();
        private readonly TextBox details = new TextBox();
        /// <summary>
        /// These are fields rather than locals because ShowDetails changes their Enabled and
        /// Visible state on every selection change.
        /// </summary>
        private readonly Button openDoc = new Button(), openFolder = new Button(), openReport = new Button(), copyHow = new Button();

        public ResultDialog(System.Collections.Generic.List<SignResult> results)
        {
            this.results = results;
            // A result counts as successful when its Error is null. For example, three results
            // with one error give okCount 2, which switches the title, banner colour and banner
            // text to the partial-result form.
            int okCount = System.Linq.Enumerable.Count(results, delegate(SignResult r) { return r.Error == null; });

            Text = okCount == results.Count ? "Assinatura concluída" : "Assinatura — resultado";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = true;
            // Kept on top so the confirmation stays visible; cleared before opening a file or folder
            // so it doesn't stay above unrelated windows.
            TopMost = true;
            bool anyReserved = System.Linq.Enumerable.Any(results, delegate(SignResult x) { return x.Reserved > 0; });
            // The extra 44 pixels make room for the handover button, placed at Top 486 with Height
            // 34, which only appears when some result has reserved fields.
            ClientSize = new Size(660, anyReserved ? 544 : 500);
            Font = new Font("Segoe UI", 9f);
            BackColor = Color.White;

            // ---- header banner ----
            var top = new Panel { Dock = DockStyle.Top, Height = 64,
                BackColor = okCount == results.Count ? Color.FromArgb(22, 101, 52) : Color.FromArgb(146, 64, 14) };
            // When every result succeeded, the banner uses the singular or the plural wording
            // depending on the count; otherwise it reads "okCount de total". An empty list also
            // counts as all succeeded, since 0 equals 0.
            var banner = new Label
            {
                Left = 18, Top = 10, Width = 620, Height = 44,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 13f),
                Text = okCount == results.Count
                    ? (okCount == 1 ? "✔  Documento assinado com sucesso" : "✔  " + okCount + " documentos assinados com sucesso")
                    : (okCount + " de " + results.Count + " documento(s) assinado(s)"),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            top.Controls.Add(banner);

            // ---- file list ----
            var heading = new Label { Text = "Arquivos", Left = 18, Top = 76, Width = 300, Height = 18,
                Font = new Font("Segoe UI Semibold", 9f) };

            // The two columns add up to 600 pixels, which fits inside the 624-pixel list width.
            list.Left = 18; list.Top = 96; list.Width = 624; list.Height = 96;
            list.View = View.Details; list.FullRowSelect = true; list.MultiSelect = false; list.HideSelection = false;
            list.Columns.Add("Documento assinado", 360);
            list.Columns.Add("Situação", 240);
            foreach (var r in results)
            {
                // Failed results may have no Output path, so the row falls back to the input
                // file's name.
                var item = new ListViewItem(r.Output != null ? System.IO.Path.GetFileName(r.Output) : System.IO.Path.GetFileName(r.Input));
                item.SubItems.Add(r.Error == null ? "Assinado e salvo" : "Não assinado");
                if (r.Error != null) item.ForeColor = Color.FromArgb(160, 30, 30);
                list.Items.Add(item);
            }
            // This also fires when the selection is cleared, which is why ShowDetails handles a
            // null Current().
            list.SelectedIndexChanged += delegate { ShowDetails(); };

            // ---- details ----
            var detailsHeading = new Label { Text = "Confirmação da assinatura", Left = 18, Top = 202, Width = 300, Height = 18,
                Font = new Font("Segoe UI Semibold", 9f) };
            // The box ends at 428, just above the button row at 442.
            details.Left = 18; details.Top = 222; details.Width = 624; details.Height = 206;
            details.Multiline = true; details.ReadOnly = true; details.ScrollBars = ScrollBars.Vertical;
            details.BackColor = Color.FromArgb(248, 249, 252);
            details.Font = new Font("Segoe UI", 9f);

            // ---- buttons ----
            openDoc.Text = "Abrir o documento assinado";
            openDoc.Left = 18; openDoc.Top = 442; openDoc.Width = 190; openDoc.Height = 34;
            openDoc.BackColor = Color.FromArgb(29, 78, 216); openDoc.ForeColor = Color.White;
            openDoc.FlatStyle = FlatStyle.Flat; openDoc.FlatAppearance.BorderSize = 0;
            // TopMost is turned off before the file opens so the launched application can come to
            // the front, and it stays off afterwards. The null checks repeat ShowDetails' guard
            // because the buttons start enabled before any row is selected.
            openDoc.Click += delegate { var s = Current(); if (s != null && s.Output != null) { TopMost = false; OpenFile(s.Output); } };

            openFolder.Text = "Abrir a pasta do arquivo";
            openFolder.Left = 216; openFolder.Top = 442; openFolder.Width = 170; openFolder.Height = 34;
            openFolder.Click += delegate { var s = Current(); if (s != null && s.Output != null) { TopMost = false; ShowInFolder(s.Output); } };

            openReport.Text = "Abrir o relatório";
            openReport.Left = 394; openReport.Top = 442; openReport.Width = 140; openReport.Height = 34;
            openReport.Click += delegate { var s = Current(); if (s != null && s.ReportPath != null) { TopMost = false; OpenFile(s.ReportPath); } };

            // Handover instructions — only when a signed file still has blank signature fields. Clipboard is
            // best-effort; if it fails we show the text in a message box instead of failing silently.
            copyHow.Text = "Copiar instruções para as próximas pessoas";
            // This button sits on its own row below the main buttons and spans the full width.
            copyHow.Left = 18; copyHow.Top = 486; copyHow.Width = 624; copyHow.Height = 34;
            copyHow.Visible = anyReserved;
            copyHow.Click += delegate
            {
                // On success the button's own caption changes to confirm the copy. Any exception
                // from the clipboard falls back to showing the same text in a message box.
                try { Clipboard.SetText(NextPeopleText); copyHow.Text = "Copiado! Cole na mensagem ou no e-mail para a próxima pessoa"; }
                catch (Exception) { MessageBox.Show(this, NextPeopleText, "Instruções para as próximas pessoas", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };

            // DialogResult OK closes the dialog when it is shown modally. It is both the accept
            // and the cancel button, so Enter and Esc both close it.
            var close = new Button { Text = "Fechar", Left = 542, Top = 442, Width = 100, Height = 34, DialogResult = DialogResult.OK };
            AcceptButton = close; CancelButton = close;

            Controls.AddRange(new Control[] { top, heading, list, detailsHeading, details, openDoc, openFolder, openReport, copyHow, close });
            // The first row is preselected so a result is already chosen when the dialog opens. If
            // there are no results, nothing is selected and every button click does nothing,
            // because Current returns null.
            if (list.Items.Count > 0) list.Items[0].Selected = true;
        }

        private SignResult Current()
        {
            // MultiSelect is off, so there is at most one selected index.
            if (list.SelectedIndices.Count == 0) return null;
            return results[list.SelectedIndices[0]];
        }

        private void ShowDetails()
        {
            var r = Current();
            // The document and folder buttons need both a successful result and an output path.
            // The report button also needs a report path.
            bool ok = r != null && r.Error == null && r.Output != null;
            openDoc.Enabled = openFolder.Enabled = ok;
            openReport.Enabled = ok && r != null && r.ReportPath != null;
            // Hide the report button when no result in the batch has a report.
            openReport.Visible = System.Linq.Enumerable.Any(results, delegate(SignResult x) { return x.ReportPath != null; });
            if (r == null) { details.Text = ""; return; }

            if (!ok)
            {
                // The failure text is built from the input path, since a failed result may have no
                // output.
                details.Text = "Documento: " + System.IO.Path.GetFileName(r.Input) + "\r\n"
                             + "Pasta: " + System.IO.Path.GetDirectoryName(r.Input) + "\r\n\r\n"
                             + "Não foi possível assinar este arquivo.\r\n" + r.Error + "\r\n\r\n"
                             + "O arquivo original não foi alterado.";
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("Situação:   assinatura digital aplicada e arquivo salvo");
            sb.AppendLine();
            sb.AppendLine("ONDE ESTÁ O ARQUIVO ASSINADO");
            sb.AppendLine("Nome:   " + System.IO.Path.GetFileName(r.Output));
            sb.AppendLine("Pasta:   " + System.IO.Path.GetDirectoryName(r.Output));
            // One is added after dividing by 1024, so a small file never shows 0 KB. With
            // whole-number division, 1500 bytes shows as 2 KB.
            sb.AppendLine("Tamanho:   " + (r.Size / 1024 + 1) + " KB");
            sb.AppendLine("O documento original (" + System.IO.Path.GetFileName(r.Input) + ") não foi alterado.");
            sb.AppendLine();
            sb.AppendLine("DADOS DA ASSINATURA");
            if (r.FooterAdded)
                sb.AppendLine("Rodapé do GALVENIA:   incluído em todas as páginas (logo, SHA-256 do original e onde conferir)");
            // Which reserved field was filled, and how many blank fields remain for the next signers.
            if (r.IntoIndex > 0)
                sb.AppendLine("Lugar de assinatura:   você assinou no lugar reservado da pessoa " + r.IntoIndex);
            // A count above zero here matches the anyReserved condition that makes the copy button
            // visible.
            if (r.Reserved > 0)
                sb.AppendLine("Lugares reservados:   " + r.Reserved + " para as próximas pessoas (campos de assinatura vazios no documento). Use o botão \"Copiar instruções\" para mandar a elas como assinar.");
            // A SealPage of zero or less means no visible seal was placed.
            sb.AppendLine("Selo visível:   " + (r.SealPage > 0 ? ("página " + r.SealPage + " do documento") : "sem selo visível (a assinatura vale do mesmo jeito)"));
            // The precedence is: a signature sheet appended to the document, then a separate
            // report file, then the reason the sheet was skipped, then plain "não gerado".
            sb.AppendLine("Manifesto da assinatura:   " + (r.SheetAdded
                ? "folha de assinatura incluída, como a última página do documento"
                : (r.ReportPath != null ? "relatório de assinaturas gerado à parte (" + System.IO.Path.GetFileName(r.ReportPath) + ")" : (r.SheetSkipped != null ? "não gerado (" + r.SheetSkipped + ")" : "não gerado"))));
            sb.AppendLine("Assinado por:   " + r.Holder);
            // In custom .NET formats, "/" and ":" take the current culture's date and time
            // separators.
            sb.AppendLine("Data e hora:   " + r.When.ToString("dd/MM/yyyy HH:mm:ss") + " (horário de Brasília)");
            sb.AppendLine("Certificado emitido por:   " + r.Issuer);
            sb.AppendLine("Validade do certificado:   até " + r.CertValidUntil.ToString("dd/MM/yyyy"));
            sb.AppendLine("Formato:   PAdES (ETSI.CAdES.detached), SHA-256, política AD-RB v2.4 da ICP-Brasil");
            sb.AppendLine("SHA-256 do arquivo assinado:   " + r.Sha256);
            sb.AppendLine();
            sb.AppendLine("Para conferir a validade: abra o arquivo no Adobe Reader e clique na assinatura, ou envie-o em validar.iti.gov.br.");
            // CRLF is first collapsed to LF and then every LF is expanded to CRLF. This makes a
            // bare LF inside any value (such as Holder or Issuer) break the line in the Windows
            // text box, without doubling existing CRLFs.
            details.Text = sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n");
            // Moving the caret back to the start, with no selection, leaves the text showing from
            // its first line.
            details.SelectionStart = 0; details.SelectionLength = 0;
        }

        public static void OpenFile(string path)
        {
            // UseShellExecute makes the shell open the path with its associated program, which a
            // direct process start would not do. Any failure appears in an ownerless warning box.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show("Não foi possível abrir o arquivo.\n\n" + ex.Message, "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        public static void ShowInFolder(string path)
        {
            // The /select switch opens the containing folder with the file highlighted. The path
            // is quoted so that spaces in it do not split the argument.
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
            catch (Exception ex) { MessageBox.Show("Não foi possível abrir a pasta.\n\n" + ex.Message, "Assinador GALVENIA", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
    }
}
