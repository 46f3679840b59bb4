/*
 * Modal form that asks for a pairing code. Keystrokes are limited to letters, digits, hyphen and
 * backspace, and the text is shown upper-cased. Pressing OK checks only the shape of the code
 * (nine characters with a hyphen at index 4) before closing with DialogResult.OK, and the caller
 * then reads EnteredCode. ShowError is public, so other code can also put a message in the red
 * label.
 */
using System;
using System.Windows.Forms;

internal sealed class PairingDialog : Form
{
    private readonly TextBox _codeBox;
    private readonly Button _okBtn;
    private readonly Label _infoLabel;

    /// <summary>
    /// Trimmed and upper-cased here, so the value the caller reads is exactly the value OnOkClick
    /// checked.
    /// </summary>
    public string EnteredCode => _codeBox.Text.Trim().ToUpperInvariant();

    public PairingDialog()
    {
        Text = "Error Pulse — PC 연결";
        Width = 420;
        Height = 220;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.Color.FromArgb(15, 23, 42);
        ForeColor = System.Drawing.Color.White;

        var title = new Label
        {
            Text = "Flutter 앱에서 생성한 연결 코드를 입력하세요.",
            Font = new System.Drawing.Font("Segoe UI", 10f),
            ForeColor = System.Drawing.Color.FromArgb(180, 180, 200),
            AutoSize = false,
            Width = 360, Height = 24,
            Location = new System.Drawing.Point(24, 20),
        };

        // MaxLength 9 fits exactly one code such as "ABCD-1234", which matches the length test in
        // OnOkClick.
        _codeBox = new TextBox
        {
            Font = new System.Drawing.Font("Consolas", 22f, System.Drawing.FontStyle.Bold),
            TextAlign = HorizontalAlignment.Center,
            CharacterCasing = CharacterCasing.Upper,
            Width = 360, Height = 50,
            Location = new System.Drawing.Point(24, 56),
            BackColor = System.Drawing.Color.FromArgb(30, 41, 59),
            ForeColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            MaxLength = 9,
        };
        _codeBox.KeyPress += (_, e) =>
        {
            // Character 8 is backspace; letting it through keeps deletion working while spaces and
            // other punctuation are rejected. Any letter that char.IsLetterOrDigit accepts gets
            // through, not only ASCII ones.
            if (!char.IsLetterOrDigit(e.KeyChar) && e.KeyChar != '-' && e.KeyChar != 8)
                e.Handled = true;
        };

        _infoLabel = new Label
        {
            Text = "",
            Font = new System.Drawing.Font("Segoe UI", 9f),
            ForeColor = System.Drawing.Color.FromArgb(239, 68, 68),
            AutoSize = false,
            Width = 360, Height = 18,
            Location = new System.Drawing.Point(24, 112),
        };

        _okBtn = new Button
        {
            Text = "연결하기",
            Font = new System.Drawing.Font("Segoe UI", 10f, System.Drawing.FontStyle.Bold),
            Width = 360, Height = 40,
            Location = new System.Drawing.Point(24, 134),
            BackColor = System.Drawing.Color.FromArgb(59, 130, 246),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat,
        };
        _okBtn.FlatAppearance.BorderSize = 0;
        _okBtn.Click += OnOkClick;

        Controls.AddRange(new Control[] { title, _codeBox, _infoLabel, _okBtn });
        // AcceptButton makes Enter run the same validation as clicking the button.
        AcceptButton = _okBtn;
    }

    private void OnOkClick(object? sender, EventArgs e)
    {
        var code = EnteredCode;
        // "ABCD-1234" passes. "ABCD1234" fails on its length of 8, and "ABCDE-123" fails because
        // index 4 is 'E'. Hyphens at other positions are not rejected, so "AB-D-1234" passes.
        if (code.Length != 9 || code[4] != '-')
        {
            ShowError("형식이 올바르지 않습니다. 예: ABCD-1234");
            return;
        }
        DialogResult = DialogResult.OK;
        Close();
    }

    public void ShowError(string msg)
    {
        _infoLabel.Text = msg;
        // Focus goes back to the text box so the user can correct the code right away.
        _codeBox.Focus();
    }
}
