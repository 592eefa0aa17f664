/*
 * Shows one mod's analysis report in a resizable dialog. The constructor gets the whole text from
 * AnalysisReportLog.BuildModDetail, puts it in a read-only, non-wrapping monospace box, and adds a
 * close button aligned to the right below it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace D2RMMVanillaRefManager
{
    internal sealed class AnalysisDetailForm : Form
    {
        public AnalysisDetailForm(ModIdentity mod, AnalysisCacheRecord analysis, ExtractionCacheRecord extraction)
        {
            Text = "분석 상세 - " + mod.Name;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("맑은 고딕", 9F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = false;
            MinimumSize = new Size(720, 480);
            // The size follows the working area of the screen under the cursor, minus a 120 px
            // margin, kept within 720–980 wide and 480–760 tall. For example, a 1366×728 area
            // gives 1246 clamped to 980 wide and 608 tall.
            var area = Screen.FromPoint(Cursor.Position).WorkingArea;
            Width = Math.Min(980, Math.Max(720, area.Width - 120));
            Height = Math.Min(760, Math.Max(480, area.Height - 120));
            var box = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                DetectUrls = false,
                WordWrap = false,
                BackColor = SystemColors.Window,
                ForeColor = SystemColors.WindowText,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9F),
                Text = AnalysisReportLog.BuildModDetail(mod, analysis, extraction)
            };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 45, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 7, 8, 5), WrapContents = false };
            var close = new Button { Text = "닫기", Width = 90, DialogResult = DialogResult.Cancel };
            close.Click += delegate { Close(); };
            buttons.Controls.Add(close);
            // The fill box is added before the bottom-docked panel, because docking is laid out
            // from the last-added control backwards. That lets the button strip claim the bottom
            // first and the box take what remains.
            Controls.Add(box);
            Controls.Add(buttons);
            // Using one button for both Accept and Cancel makes Enter and Esc each close the
            // dialog.
            AcceptButton = close;
            CancelButton = close;
        }    }
}
