/*
 * Modal notice shown once the free signatures are spent. The constructor is private, so ShowFor is
 * the only way to open it, and it disposes the form afterwards. The justFinished flag only changes
 * the heading. The main button opens the signup address and closes the form; the other button just
 * cancels.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace PelroTor
{
    sealed class QuotaDialog : Form
    {
        QuotaDialog(bool justFinished)
        {
            Text = "Assinador GALVENIA";
            Icon = Program.AppIcon(SystemInformation.SmallIconSize);
            // CenterParent centers the dialog on the owner passed to ShowFor.
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            ClientSize = new Size(540, 300);
            Font = new Font("Segoe UI", 9.5f);
            BackColor = Color.White;

            var band = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(2, 11, 31) };
            // With justFinished true the heading says that was the last free signature; with false
            // it says they are already over.
            band.Controls.Add(new Label
            {
                Left = 18, Top = 10, Width = 500, Height = 44,
                ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13f),
                Text = justFinished ? "Essa foi a sua última assinatura gratuita" : "Suas assinaturas gratuitas acabaram",
                TextAlign = ContentAlignment.MiddleLeft
            });
            Controls.Add(band);

            Controls.Add(new Label
            {
                Left = 22, Top = 80, Width = 496, Height = 150,
                Text = "Você usou as " + Quota.Limit + " assinaturas gratuitas do Assinador GALVENIA neste computador, sem cadastro.\r\n\r\n"
                     + "Para continuar, crie a sua conta no GALVENIA (o plano Grátis não custa nada). Com a conta, você assina pelo site com este mesmo programa e também envia documentos para outras pessoas assinarem, com registro de cada etapa.\r\n\r\n"
                     + "Os documentos que você já assinou continuam válidos."
            });

            var go = new Button
            {
                Text = "Criar conta grátis", Left = 22, Top = 244, Width = 190, Height = 38,
                BackColor = Color.FromArgb(29, 78, 216), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI Semibold", 10f)
            };
            go.FlatAppearance.BorderSize = 0;
            // Opens the signup address through the shell, so it goes to the default browser; a
            // failure is only logged, and the dialog closes either way.
            go.Click += delegate
            {
                try { Process.Start(new ProcessStartInfo(Quota.SignupUrl) { UseShellExecute = true }); }
                catch (Exception ex) { Log.Write("contador: não abriu o navegador: " + ex.Message); }
                Close();
            };
            Controls.Add(go);

            // Carries Cancel, so a click or Esc closes the modal dialog; ShowFor ignores the
            // result.
            var later = new Button { Text = "Agora não", Left = 424, Top = 244, Width = 94, Height = 38, DialogResult = DialogResult.Cancel };
            CancelButton = later;
            Controls.Add(later);
        }

        public static void ShowFor(IWin32Window owner, bool justFinished)
        {
            using (var d = new QuotaDialog(justFinished)) d.ShowDialog(owner);
        }
    }
}
