/*
 * Shows a modal dialog that asks how the current signer wants the document finished: signing alone
 * with the signature sheet, reserving places for later signers, or signing without a sheet. The
 * constructor builds every control at fixed pixel positions. It also derives a status line from
 * the counts passed in and preselects one option. Callers read Mode and OthersCount after
 * ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PelroTor {
  internal sealed class SignModeDialog : Form {
    readonly RadioButton alone = new RadioButton();
    readonly RadioButton others = new RadioButton();
    readonly RadioButton none = new RadioButton();
    readonly NumericUpDown count = new NumericUpDown();

    /// <summary>
    /// Always returns the spinner value, from 1 to 10, even when the other-signers option is off,
    /// so it only means something when Mode is OthersAfter.
    /// </summary>
    public int OthersCount { get { return (int)count.Value; } }
    /// <summary>
    /// All three radio buttons sit directly on the form, so WinForms keeps only one of them
    /// checked; the getter falls back to Alone when neither of the other two is checked.
    /// </summary>
    public SignMode Mode {
      get {
        if (others.Checked) return SignMode.OthersAfter;
        return none.Checked ? SignMode.NoManifest : SignMode.Alone;
      }
    }

    /// <summary>
    /// total and alreadySigned set the wording of the title and the status line. reservedFree, the
    /// number of empty reserved places, also decides which option starts selected.
    /// </summary>
    public SignModeDialog(int total, int alreadySigned, int reservedFree) {
      Text = "Assinador GALVENIA";
      Icon = Program.AppIcon(SystemInformation.SmallIconSize);
      StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = true;
      TopMost = true;
      ClientSize = new Size(580, 482);
      Font = new Font("Segoe UI", 9.5f);
      BackColor = Color.White;
      Panel header = new Panel {
        Dock = DockStyle.Top, Height = 64,
        BackColor = Color.FromArgb(2, 11, 31)
      };
      Label title = new Label {
        Left = 18, Top = 10, Width = 540, Height = 44,
        ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13),
        TextAlign = ContentAlignment.MiddleLeft,
        Text = total == 1 ? "Mais alguém vai assinar este documento?"
          : "Mais alguém vai assinar estes documentos?"
      };
      header.Controls.Add(title);
      // The status is empty when nothing is signed yet. For example, total 5 with alreadySigned 2
      // gives the "2 de 5" sentence, and alreadySigned equal to total uses the singular or plural
      // all-signed wording.
      string status = alreadySigned == 0 ? ""
        : alreadySigned == total
          ? (total == 1 ? "Este documento já tem assinatura de outra pessoa."
              : "Todos os documentos já têm assinatura de outras pessoas.")
          : alreadySigned + " de " + total + " documentos já têm assinatura de outras pessoas.";
      // The reserved-place sentence gets a leading space only when a status sentence already
      // exists, so the label never starts with a blank.
      if (reservedFree > 0)
        status += (status.Length > 0 ? " " : "") + (reservedFree == 1
          ? "Resta 1 lugar de assinatura reservado."
          : "Restam " + reservedFree + " lugares de assinatura reservados.");
      Label statusLbl = new Label {
        Left = 22, Top = 72, Width = 536, Height = 22,
        ForeColor = Color.FromArgb(29, 78, 216), Font = new Font("Segoe UI Semibold", 9.5f),
        Text = status
      };
      alone.Text = "Só eu assino: incluir o manifesto da assinatura";
      alone.Checked = true;
      Label aloneHelp = new Label {
        Left = 44, Top = 130, Width = 514, Height = 62,
        ForeColor = Color.FromArgb(90, 100, 120),
        Text = "A folha de assinatura entra como última página do PDF e o rodapé do GALVENIA aparece em todas as páginas. "
          + "Se o documento já tem assinatura, eu pergunto antes de alterá-lo; sem alterar, o manifesto sai em um relatório à parte."
      };
      others.Text = "Outras pessoas vão assinar depois de mim";
      Label othersHelp = new Label {
        Left = 44, Top = 226, Width = 514, Height = 70,
        ForeColor = Color.FromArgb(90, 100, 120),
        Text = "Você marca no documento onde cada uma vai assinar: os lugares ficam reservados no PDF. "
          + "A folha e o rodapé entram agora, com a sua assinatura; quem assinar por último escolhe “Só eu assino” e recebe o relatório com todas as assinaturas."
      };
      Label countLabel = new Label {
        Left = 44, Top = 302, Width = 250, Height = 22, Text = "Quantas outras pessoas vão assinar?",
        TextAlign = ContentAlignment.MiddleLeft
      };
      count.Left = 300; count.Top = 300; count.Width = 60;
      count.Minimum = 1; count.Maximum = 10; count.Value = 1;
      // The spinner stays disabled until the other-signers option is checked, and the handler
      // turns it off again when another option is chosen.
      count.Enabled = false;
      others.CheckedChanged += delegate { count.Enabled = others.Checked; };
      none.Text = "Assinar sem manifesto";
      Label noneHelp = new Label {
        Left = 44, Top = 368, Width = 514, Height = 30,
        ForeColor = Color.FromArgb(90, 100, 120),
        Text = "Só a assinatura digital e o selo, sem folha de assinatura nem rodapé."
      };
      alone.Left = 22; alone.Top = 104; alone.Width = 536; alone.Height = 24;
      alone.Font = new Font("Segoe UI Semibold", 10);
      others.Left = 22; others.Top = 200; others.Width = 536; others.Height = 24;
      others.Font = new Font("Segoe UI Semibold", 10);
      none.Left = 22; none.Top = 342; none.Width = 536; none.Height = 24;
      none.Font = new Font("Segoe UI Semibold", 10);
      Button ok = new Button {
        Text = "Continuar", Left = 22, Top = 424, Width = 150, Height = 40,
        DialogResult = DialogResult.OK, BackColor = Color.FromArgb(29, 78, 216),
        ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
        Font = new Font("Segoe UI Semibold", 10)
      };
      ok.FlatAppearance.BorderSize = 0;
      Button cancel = new Button {
        Text = "Cancelar", Left = 440, Top = 424, Width = 118, Height = 40,
        DialogResult = DialogResult.Cancel
      };
      AcceptButton = ok; CancelButton = cancel;
      // Two or more empty reserved places preselect the other-signers option. With exactly one
      // left, the default alone option stays selected.
      if (reservedFree > 1) { alone.Checked = false; others.Checked = true; }
      else if (reservedFree == 1) alone.Checked = true;
      Controls.AddRange(new Control[] { header, statusLbl, alone, aloneHelp, others,
        othersHelp, countLabel, count, none, noneHelp, ok, cancel });
    }
  }

  //Um local de assinatura reservado no formulário original

  internal sealed class PendingField {
    public int Num;
    public int PageNum;
    public int Page;
    public int Index;
    public double X1, Y1, X2, Y2;
    /// <summary>
    /// The list starts empty rather than null, so code can add to it without a null check.
    /// </summary>
    public List<int> StripNums = new List<int>();
  }
}
