/*
 * An about dialog with a fixed size and border, centred on its owner and kept off the taskbar. It
 * shows a centred two-line label above a bottom strip that holds a single close button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace D2RMMVanillaRefManager
{
    internal sealed class AboutForm : Form
    {
        public AboutForm()
        {
            Text = "프로그램 정보";
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("맑은 고딕", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 140);
            var label = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = "ZaldeTix's D2RMM 바닐라원본 추출도구 1.0.0" + Environment.NewLine + "Analyzer : 20260819-r18"
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 7, 8, 5), WrapContents = false };
            var close = new Button { Text = "닫기", Width = 90, DialogResult = DialogResult.Cancel };
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            // The label is added before the bottom panel so that docking places the panel's strip
            // first and the filled label takes only the space left above it.
            Controls.Add(label);
            Controls.Add(buttons);
            // The one button serves as both the accept and cancel button, so Enter and Escape both
            // close the dialog, and a ShowDialog caller gets Cancel.
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
