/*
 * Main window for picking a D2RMM mods folder and a CascView folder, listing the mods found there,
 * and running analysis and extraction batches over checked or selected mods. Each row's status
 * cells are rebuilt from records held in an AppStateStore by ApplyCachedStatus, so after a rescan,
 * a path change or a run, the list always shows the stored state. Analysis and extraction both go
 * through BeginOperation and EndOperation, which own the _running flag and the per-run
 * CancellationTokenSource that the Stop button and form closing cancel. The _loadingMods flag
 * stops the ItemChecked handler from saving during bulk check changes and list rebuilds, and the
 * code that made the change saves once afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace D2RMMVanillaRefManager
{
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// Holds the settings, the stored check selections, the cached analysis and extraction
        /// records and the manual review marks that this form reads and writes. Most changes made
        /// here end with a call to _store.Save().
        /// </summary>
        private readonly AppStateStore _store;
        /// <summary>
        /// BeginOperation creates a new source for each run, and EndOperation disposes it and sets
        /// the field to null, so it is null between runs. FormClosing and StopCurrentOperation
        /// check for null before they cancel it.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// True from BeginOperation until EndOperation. Most handlers return early while it is set,
        /// so only one run happens at a time, and the list is not rescanned or rechecked during a
        /// run.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Set while code changes check boxes in bulk or rebuilds the list, so that ItemChecked
        /// does not save after every single item. Each bulk method saves once when it is done.
        /// </summary>
        private bool _loadingMods;
        /// <summary>
        /// Becomes true only after the left button has moved past half the system drag size since
        /// the press. Until then the press is handled as an ordinary click.
        /// </summary>
        private bool _dragSelecting;
        private Point _dragStartPoint;
        /// <summary>
        /// Row under the cursor at the last right-button press, or null when the press hit empty
        /// space. The context menu's open-folder entry acts on this row, not on the whole
        /// selection.
        /// </summary>
        private ListViewItem _contextItem;

        private readonly TextBox _modsPath = new TextBox { Dock = DockStyle.Fill };
        private readonly TextBox _cascPath = new TextBox { Dock = DockStyle.Fill };
        private readonly Label _dataRootLabel = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ListView _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            CheckBoxes = true,
            FullRowSelect = true,
            GridLines = false,
            HideSelection = false,
            MultiSelect = true,
            ShowItemToolTips = true,
            UseCompatibleStateImageBehavior = false,
            BackColor = SystemColors.Window
        };
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel { Text = "준비" };
        private readonly ToolStripProgressBar _progress = new ToolStripProgressBar
        {
            Minimum = 0,
            Maximum = 100,
            Value = 0,
            Width = 180
        };
        /// <summary>
        /// Fires once, 700 ms after a run ends, to set the progress bar back to 0, so a full bar
        /// stays visible briefly. The Tick handler stops the timer and skips the reset if a new run
        /// has started in the meantime.
        /// </summary>
        private readonly System.Windows.Forms.Timer _progressResetTimer = new System.Windows.Forms.Timer { Interval = 700 };
        private readonly Button _analyzeButton = new Button { Text = "분석", Width = 150, Height = 38 };
        private readonly Button _extractButton = new Button { Text = "추출", Width = 150, Height = 38 };
        private readonly Button _stopButton = new Button { Text = "중지", Width = 110, Height = 38, Enabled = false };

        /// <summary>
        /// The value -1 means no column has been sorted yet. Clicking the same column again flips
        /// _sortAscending, and clicking a different column starts ascending.
        /// </summary>
        private int _sortColumn = -1;
        private bool _sortAscending = true;
        /// <summary>
        /// Index of the row where a left-button press started, or -1 when no drag is armed.
        /// _dragLastIndex holds the row reached last, so the selection is rebuilt only when the
        /// cursor enters a different row.
        /// </summary>
        private int _dragAnchorIndex = -1;
        private int _dragLastIndex = -1;

        public MainForm()
        {
            // The store must be loaded before the layout is built, because ApplyWorkingAreaBounds
            // below reads the saved window size and position from it.
            _store = AppStateStore.Load();
            _progressResetTimer.Tick += delegate
            {
                _progressResetTimer.Stop();
                if (!_running) _progress.Value = 0;
            };
            Text = "ZaldeTix's D2RMM 바닐라원본 추출도구";
            StartPosition = FormStartPosition.Manual;
            Font = new Font("맑은 고딕", 9f);
            AutoScaleMode = AutoScaleMode.Dpi;
            TryApplyExecutableIcon();
            ApplyWorkingAreaBounds();

            // The outer grid has three rows: the menu and the status strip take their natural
            // height, and the content fills the rest.
            var menu = BuildMenu();
            var status = BuildStatusStrip();
            var content = BuildContent();
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                ColumnCount = 1,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(menu, 0, 0);
            root.Controls.Add(content, 0, 1);
            root.Controls.Add(status, 0, 2);
            Controls.Add(root);
            MainMenuStrip = menu;

            // The text boxes start from the stored paths. SaveSettings writes them back trimmed,
            // and RefreshMods and PathResolver read the box text directly.
            _modsPath.Text = _store.State.Settings.D2RMMModsPath;
            _cascPath.Text = _store.State.Settings.CascViewPath;
            // Leaving the mods box saves both paths and rescans the list. Leaving the CascView box
            // recomputes the data root and reapplies the cached status to the existing rows,
            // because the extraction cell depends on whether the cached data root matches the
            // current one.
            _modsPath.Leave += delegate { SaveSettings(); RefreshMods(); };
            _cascPath.Leave += delegate { SaveSettings(); UpdateDataRootLabel(); RefreshCachedItems(); };
            // A running analysis or extraction is only signalled to cancel here; closing does not
            // wait for it. Settings, window bounds and check selections are saved either way.
            FormClosing += delegate
            {
                if (_running && _cts != null) _cts.Cancel();
                SaveSettings();
            };
            // Bounds are computed a second time once the window is shown. The data root label and
            // the mod list are then filled, so the first mod scan runs here and not in the
            // constructor.
            Shown += delegate
            {
                ApplyWorkingAreaBounds();
                UpdateDataRootLabel();
                RefreshMods();
            };
        }

        private MenuStrip BuildMenu()
        {
            var menu = new MenuStrip { Dock = DockStyle.Fill };
            var info = new ToolStripMenuItem("정보");
            var about = new ToolStripMenuItem("프로그램 정보");
            about.Click += delegate { new AboutForm().ShowDialog(this); };
            info.DropDownItems.Add(about);
            menu.Items.Add(info);
            return menu;
        }

        private StatusStrip BuildStatusStrip()
        {
            var strip = new StatusStrip
            {
                Dock = DockStyle.Fill,
                SizingGrip = false,
                Items =
                {
                    _status,
                    new ToolStripStatusLabel { Spring = true },
                    _progress
                }
            };
            return strip;
        }

        /// <summary>
        /// Builds a four-row grid: the path fields, the mod list inside a group box, a bar of check
        /// and review buttons, and the run buttons. ConfigureList runs first so that the list's
        /// columns and handlers exist before the list is placed.
        /// </summary>
        private Control BuildContent()
        {
            ConfigureList();
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                ColumnCount = 1,
                RowCount = 4,
                ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
                RowStyles =
                {
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.Percent, 100f),
                    new RowStyle(SizeType.AutoSize),
                    new RowStyle(SizeType.AutoSize)
                },
                Controls =
                {
                    { BuildPathPanel(), 0, 0 }
                }
            };

            var listGroup = new GroupBox { Text = "D2RMM 모드 및 결과", Dock = DockStyle.Fill, Padding = new Padding(8) };
            listGroup.Controls.Add(_list);
            root.Controls.Add(listGroup, 0, 1);

            var actionBar = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 6, 0, 4),
                Margin = Padding.Empty
            };
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Bulk check buttons sit in a single unwrapped row in the stretching column. The
            // review buttons go in the auto-sized right column.
            var bulkActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                WrapContents = false
            };
            var checkAll = new Button { Text = "전체 체크", AutoSize = true };
            var uncheckAll = new Button { Text = "전체 체크해제", AutoSize = true };
            var checkSelected = new Button { Text = "선택한 항목 체크", AutoSize = true };
            var checkOnlySelected = new Button { Text = "선택한 항목만 체크", AutoSize = true };
            var uncheckSelected = new Button { Text = "선택한 항목 체크해제", AutoSize = true };
            var uncheckOnlySelected = new Button { Text = "선택한 항목만 체크해제", AutoSize = true };
            var invertChecks = new Button { Text = "체크 반전", AutoSize = true };
            var refreshMods = new Button { Text = "새로고침", AutoSize = true };
            checkAll.Click += delegate { SetAllChecks(true); };
            uncheckAll.Click += delegate { SetAllChecks(false); };
            checkSelected.Click += delegate { SetSelectedChecks(true); };
            checkOnlySelected.Click += delegate { SetOnlySelectedChecks(true); };
            uncheckSelected.Click += delegate { SetSelectedChecks(false); };
            uncheckOnlySelected.Click += delegate { SetOnlySelectedChecks(false); };
            invertChecks.Click += delegate { InvertChecks(); };
            refreshMods.Click += delegate { RefreshMods(); };
            bulkActions.Controls.Add(checkAll);
            bulkActions.Controls.Add(uncheckAll);
            bulkActions.Controls.Add(checkSelected);
            bulkActions.Controls.Add(checkOnlySelected);
            bulkActions.Controls.Add(uncheckSelected);
            bulkActions.Controls.Add(uncheckOnlySelected);
            bulkActions.Controls.Add(invertChecks);
            bulkActions.Controls.Add(refreshMods);
            // With right-to-left flow, the first control added ends up at the far right, so "확인해제"
            // sits to the right of "수동확인".
            var reviewActions = new FlowLayoutPanel
            {
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = Padding.Empty,
                Margin = Padding.Empty,
                WrapContents = false
            };
            var clearReview = new Button { Text = "확인해제", Width = 104, Height = 29 };
            var confirmReview = new Button { Text = "수동확인", Width = 104, Height = 29 };
            confirmReview.Click += delegate { SetManualReviewForSelected(true); };
            clearReview.Click += delegate { SetManualReviewForSelected(false); };
            reviewActions.Controls.Add(clearReview);
            reviewActions.Controls.Add(confirmReview);
            actionBar.Controls.Add(bulkActions, 0, 0);
            actionBar.Controls.Add(reviewActions, 1, 0);
            root.Controls.Add(actionBar, 0, 2);

            // The same right-to-left flow places Stop at the far right, then Extract, with Analyze
            // leftmost.
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(0, 4, 0, 0),
                WrapContents = false
            };
            // The async work runs inside event-handler lambdas. Each run method checks _running
            // itself, and BeginOperation disables these buttons while a run is active.
            _analyzeButton.Click += async delegate { await AnalyzeSelectedAsync(); };
            _extractButton.Click += async delegate { await ExtractSelectedAsync(); };
            _stopButton.Click += delegate { StopCurrentOperation(); };
            buttons.Controls.Add(_stopButton);
            buttons.Controls.Add(_extractButton);
            buttons.Controls.Add(_analyzeButton);
            root.Controls.Add(buttons, 0, 3);

            return root;
        }

        private void ConfigureList()
        {
            _list.Columns.Clear();
            _list.Columns.Add("모드", 420, HorizontalAlignment.Left);
            _list.Columns.Add("분석", 250, HorizontalAlignment.Left);
            _list.Columns.Add("추출", 250, HorizontalAlignment.Left);
            // ItemChecked also fires for check changes made by code. The guards skip the save
            // during rebuilds, bulk changes and runs; the code making the change saves afterwards,
            // and EndOperation saves any checks changed during a run.
            _list.ItemChecked += delegate
            {
                if (_loadingMods || _running) return;
                SaveSelections();
                _store.Save();
            };
            _list.ColumnClick += delegate(object _, ColumnClickEventArgs e) { SortListByColumn(e.Column); };
            _list.Resize += delegate { ResizeListColumns(); };
            _list.MouseDown += ListMouseDown;
            _list.MouseMove += ListMouseMove;
            _list.MouseUp += delegate { EndDragSelection(); };
            _list.KeyDown += ListKeyDown;
            _list.DoubleClick += delegate { ShowSelectedModDetail(); };

            var listMenu = new ContextMenuStrip();
            var analyzeSelectedRows = new ToolStripMenuItem("선택된 항목만 다시 분석");
            var extractSelectedRows = new ToolStripMenuItem("선택된 항목만 다시 추출");
            var checkSelected = new ToolStripMenuItem("선택한 항목 체크");
            var uncheckSelected = new ToolStripMenuItem("선택한 항목 체크해제");
            var openFolder = new ToolStripMenuItem("모드 폴더 열기");
            analyzeSelectedRows.Click += async delegate { await AnalyzeSelectedRowsAsync(); };
            extractSelectedRows.Click += async delegate { await ExtractSelectedRowsAsync(); };
            checkSelected.Click += delegate { SetSelectedChecks(true); };
            uncheckSelected.Click += delegate { SetSelectedChecks(false); };
            openFolder.Click += delegate { OpenContextModFolder(); };
            listMenu.Items.Add(analyzeSelectedRows);
            listMenu.Items.Add(extractSelectedRows);
            listMenu.Items.Add(new ToolStripSeparator());
            listMenu.Items.Add(checkSelected);
            listMenu.Items.Add(uncheckSelected);
            listMenu.Items.Add(new ToolStripSeparator());
            listMenu.Items.Add(openFolder);
            // The menu opens only if a selected row or the right-clicked row holds a mod.
            // Re-analyze and re-extract act on all selected rows and are disabled during a run;
            // open-folder acts only on the right-clicked row.
            listMenu.Opening += delegate(object _, System.ComponentModel.CancelEventArgs e)
            {
                bool modSelected = _list.SelectedItems.Cast<ListViewItem>().Any(item => item.Tag is ModIdentity);
                bool contextModSelected = _contextItem?.Tag is ModIdentity;
                analyzeSelectedRows.Enabled = modSelected && !_running;
                extractSelectedRows.Enabled = modSelected && !_running;
                openFolder.Enabled = contextModSelected;
                if (!modSelected && !contextModSelected) e.Cancel = true;
            };
            _list.ContextMenuStrip = listMenu;
        }

        /// <summary>
        /// Splits the client width 29% / 29% / rest, with minimum widths. Example: a client width
        /// of 1006 gives usable 1000, analysis 290, extraction 290 and mod 420. A width of 400
        /// gives usable 450, analysis and extraction 190 each and mod 220, which is 600 in total,
        /// wider than the list.
        /// </summary>
        private void ResizeListColumns()
        {
            if (_list.Columns.Count != 3) return;
            int usable = Math.Max(450, _list.ClientSize.Width - 6);
            int analysisWidth = Math.Max(190, (int)Math.Round(usable * 0.29));
            int extractionWidth = Math.Max(190, (int)Math.Round(usable * 0.29));
            int modWidth = Math.Max(220, usable - analysisWidth - extractionWidth);
            _list.Columns[0].Width = modWidth;
            _list.Columns[1].Width = analysisWidth;
            _list.Columns[2].Width = extractionWidth;
        }

        /// <summary>
        /// Sorting compares the visible cell text of the clicked column, so the status columns sort
        /// by their displayed wording and not by any underlying state.
        /// </summary>
        private void SortListByColumn(int column)
        {
            if (column < 0 || column >= _list.Columns.Count) return;
            if (_sortColumn == column) _sortAscending = !_sortAscending;
            else { _sortColumn = column; _sortAscending = true; }
            _list.ListViewItemSorter = new ListViewTextComparer(column, _sortAscending);
            _list.Sort();
        }

        /// <summary>
        /// Four columns: a fixed label column, a stretching field, a browse button and an
        /// open-folder button. The data root label and the program-root button span the last three
        /// columns.
        /// </summary>
        private Control BuildPathPanel()
        {
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                ColumnCount = 4,
                RowCount = 4,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 130f),
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.Absolute, 72f),
                    new ColumnStyle(SizeType.Absolute, 86f)
                }
            };

            grid.Controls.Add(new Label { Text = "D2RMM 모드 경로", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            grid.Controls.Add(_modsPath, 1, 0);
            var browseMods = new Button { Text = "찾기", Dock = DockStyle.Fill };
            browseMods.Click += delegate { BrowseMods(); };
            grid.Controls.Add(browseMods, 2, 0);
            var openMods = new Button { Text = "폴더 열기", Dock = DockStyle.Fill };
            openMods.Click += delegate { OpenFolderPath(_modsPath.Text, "D2RMM 모드 경로"); };
            grid.Controls.Add(openMods, 3, 0);

            grid.Controls.Add(new Label { Text = "CascView 폴더", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            grid.Controls.Add(_cascPath, 1, 1);
            var browseCasc = new Button { Text = "찾기", Dock = DockStyle.Fill };
            browseCasc.Click += delegate { BrowseCasc(); };
            grid.Controls.Add(browseCasc, 2, 1);
            var openCasc = new Button { Text = "폴더 열기", Dock = DockStyle.Fill };
            openCasc.Click += delegate { OpenFolderPath(_cascPath.Text, "CascView 폴더"); };
            grid.Controls.Add(openCasc, 3, 1);

            grid.Controls.Add(new Label { Text = "순정 data 루트", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            grid.Controls.Add(_dataRootLabel, 1, 2);
            grid.SetColumnSpan(_dataRootLabel, 3);

            var openProgramRoot = new Button { Text = "프로그램 루트 폴더 열기", AutoSize = true, Anchor = AnchorStyles.Left };
            openProgramRoot.Click += delegate { OpenProgramRootFolder(); };
            grid.Controls.Add(openProgramRoot, 1, 3);
            grid.SetColumnSpan(openProgramRoot, 3);
            return grid;
        }

        /// <summary>
        /// The picker starts at the current path only if that folder exists. A null result means
        /// the user cancelled, and nothing changes.
        /// </summary>
        private void BrowseMods()
        {
            string path = ModernFolderPicker.PickFolder(this, "D2RMM의 mods 폴더 또는 D2RMM 루트를 선택하세요.", Directory.Exists(_modsPath.Text) ? _modsPath.Text : null);
            if (path == null) return;
            _modsPath.Text = path;
            SaveSettings();
            RefreshMods();
        }

        /// <summary>
        /// After a CascView pick, the data root is recomputed and only the cached statuses are
        /// reapplied; the mod list is not rescanned.
        /// </summary>
        private void BrowseCasc()
        {
            string path = ModernFolderPicker.PickFolder(this, "CascView 폴더를 선택하세요. 프로그램이 work\\data\\data를 확인합니다.", Directory.Exists(_cascPath.Text) ? _cascPath.Text : null);
            if (path == null) return;
            _cascPath.Text = path;
            SaveSettings();
            UpdateDataRootLabel();
            RefreshCachedItems();
        }

        /// <summary>
        /// Window bounds are stored only in the Normal state, so the size and position of a
        /// minimized or maximized window never replace the restore bounds. Check selections are
        /// captured and saved in the same call.
        /// </summary>
        private void SaveSettings()
        {
            _store.State.Settings.D2RMMModsPath = _modsPath.Text.Trim();
            _store.State.Settings.CascViewPath = _cascPath.Text.Trim();
            if (WindowState == FormWindowState.Normal)
            {
                _store.State.Settings.WindowX = Left;
                _store.State.Settings.WindowY = Top;
                _store.State.Settings.WindowWidth = Width;
                _store.State.Settings.WindowHeight = Height;
            }
            SaveSelections();
            _store.Save();
        }

        /// <summary>
        /// An empty list returns early, so a failed or empty scan never replaces the stored
        /// selections with an empty list.
        /// </summary>
        private void SaveSelections()
        {
            if (_list.Items.Count == 0) return;
            _store.State.Settings.SelectedModPaths = GetCheckedMods().Select(x => x.Path).ToList();
        }

        /// <summary>
        /// PathResolver decides whether a data root exists under the CascView path. A null or empty
        /// result is shown as "찾지 못함" in red.
        /// </summary>
        private void UpdateDataRootLabel()
        {
            string root = PathResolver.ResolveCascDataRoot(_cascPath.Text);
            _dataRootLabel.Text = string.IsNullOrEmpty(root) ? "찾지 못함" : root;
            _dataRootLabel.ForeColor = string.IsNullOrEmpty(root) ? Color.Firebrick : SystemColors.ControlText;
        }

        /// <summary>
        /// Saves the current checks before clearing the list, so they survive the rebuild. If the
        /// scan throws, a message is shown and the existing rows stay as they are.
        /// </summary>
        private void RefreshMods()
        {
            if (_running) return;
            SaveSelections();
            List<ModIdentity> mods;
            try { mods = ModScanner.Scan(_modsPath.Text); }
            catch (Exception ex)
            {
                _status.Text = "모드 검색 실패";
                MessageBox.Show(this, ex.Message, "검색 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Rows are rebuilt with the list frozen. Checks are restored by mod path, compared
            // case-insensitively against the stored selections, and each row starts as pending
            // before its cached status is applied.
            _loadingMods = true;
            _list.BeginUpdate();
            try
            {
                _list.Items.Clear();
                var selected = new HashSet<string>(_store.State.Settings.SelectedModPaths ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
                string dataRoot = PathResolver.ResolveCascDataRoot(_cascPath.Text);
                foreach (var mod in mods)
                {
                    var item = new ListViewItem(mod.Name)
                    {
                        Tag = mod,
                        Checked = selected.Contains(mod.Path),
                        ToolTipText = mod.Path + (string.IsNullOrWhiteSpace(mod.Version) ? string.Empty : "\n버전: " + mod.Version)
                    };
                    item.SubItems.Add("분석 필요");
                    item.SubItems.Add("추출 필요");
                    // Without this, every sub-item would take the row's colour, and the per-cell
                    // ForeColor set by SetAnalysisCell and SetExtractionCell would not show.
                    item.UseItemStyleForSubItems = false;
                    _list.Items.Add(item);
                    ApplyCachedStatus(item, mod, dataRoot);
                }
            }
            finally { _list.EndUpdate(); _loadingMods = false; ResizeListColumns(); }
            _status.Text = string.Format("모드 {0}개 검색됨", mods.Count);
        }

        /// <summary>
        /// Redraws the status cells from the cache without rescanning the mods. Rows whose tag is
        /// not a mod are skipped.
        /// </summary>
        private void RefreshCachedItems()
        {
            string dataRoot = PathResolver.ResolveCascDataRoot(_cascPath.Text);
            foreach (ListViewItem item in _list.Items)
            {
                var mod = item.Tag as ModIdentity;
                if (mod != null) ApplyCachedStatus(item, mod, dataRoot);
            }
        }

        /// <summary>
        /// Only selects a cell's text colour through GetCellColor. Pending and any unmatched value
        /// show gray.
        /// </summary>
        private enum CellState
        {
            Pending,
            Working,
            Success,
            Warning,
            Recheck,
            Failure
        }

        /// <summary>
        /// The review mark takes precedence: "Confirmed" or "Recheck" replaces the normal analysis
        /// and extraction texts, but only for records that IsManuallyReviewable accepts. Other
        /// records fall through to FormatAnalysis or FormatExtraction.
        /// </summary>
        private void ApplyCachedStatus(ListViewItem item, ModIdentity mod, string dataRoot)
        {
            string review = _store.GetManualReviewStatus(mod);
            var cachedAnalysis = _store.GetValidAnalysis(mod);
            // A "Recheck" mark turns the whole row magenta regardless of the cell states. Any
            // other mark restores the default text colour.
            item.ForeColor = string.Equals(review, "Recheck", StringComparison.Ordinal) ? Color.Magenta : SystemColors.WindowText;

            if (cachedAnalysis == null)
            {
                SetAnalysisCell(item, "분석 필요", CellState.Pending);
            }
            else if (string.Equals(review, "Confirmed", StringComparison.Ordinal)
                && IsManuallyReviewableAnalysis(cachedAnalysis))
            {
                SetAnalysisCell(item, string.Format("완료 · 수동확인 · 참조 {0}", cachedAnalysis.ReferenceCount), CellState.Success);
            }
            else if (string.Equals(review, "Recheck", StringComparison.Ordinal)
                && IsManuallyReviewableAnalysis(cachedAnalysis))
            {
                SetAnalysisCell(item, string.Format("완료 · 재확인 필요 · 참조 {0}", cachedAnalysis.ReferenceCount), CellState.Recheck);
            }
            else
            {
                string analysisText = FormatAnalysis(cachedAnalysis);
                SetAnalysisCell(item, analysisText, GetAnalysisCellState(cachedAnalysis));
            }

            // The extraction checks run in this order: missing record, data root mismatch,
            // confirmed, recheck, then the plain status. The first check that matches sets the
            // cell and returns.
            var cachedExtraction = _store.GetCachedExtractionSameMod(mod);
            if (cachedExtraction == null)
            {
                SetExtractionCell(item, "추출 필요", CellState.Pending);
                return;
            }
            // Example: an extraction cached from one data root, with a different root resolved
            // now, shows "재추출 필요" in orange even if the row is confirmed. When no root resolves,
            // this check is skipped and the cached result is shown as is.
            if (!string.IsNullOrEmpty(dataRoot) && !AppStateStore.PathsEqual(cachedExtraction.DataRoot, dataRoot))
            {
                SetExtractionCell(item, "재추출 필요", CellState.Warning);
                return;
            }
            if (string.Equals(review, "Confirmed", StringComparison.Ordinal)
                && IsManuallyReviewableExtraction(cachedExtraction))
            {
                SetExtractionCell(item, string.Format("완료 · 수동확인 · 복사 {0}", cachedExtraction.CopiedCount), CellState.Success);
                return;
            }
            if (string.Equals(review, "Recheck", StringComparison.Ordinal)
                && IsManuallyReviewableExtraction(cachedExtraction))
            {
                // Example: UnverifiedCount 3 appends " · 미확인 3"; a count of 0 appends nothing.
                string missing = cachedExtraction.UnverifiedCount > 0 ? string.Format(" · 미확인 {0}", cachedExtraction.UnverifiedCount) : string.Empty;
                SetExtractionCell(item, string.Format("완료 · 재확인 필요 · 복사 {0}{1}", cachedExtraction.CopiedCount, missing), CellState.Recheck);
                return;
            }
            SetExtractionCell(item, FormatExtraction(cachedExtraction), GetExtractionCellState(cachedExtraction));
        }

        /// <summary>
        /// Only "완료" and "주의" analyses can carry a manual review mark. Any other status keeps its
        /// own text even if the row is marked.
        /// </summary>
        private static bool IsManuallyReviewableAnalysis(AnalysisCacheRecord analysis)
        {
            return analysis.Status == "완료" || analysis.Status == "주의";
        }

        private static bool IsManuallyReviewableExtraction(ExtractionCacheRecord extraction)
        {
            return extraction.Status == "완료" || extraction.Status == "확인 필요";
        }

        /// <summary>
        /// Maps each known status to its cell text, with the reference and unresolved counts where
        /// relevant. A status not matched here is shown verbatim.
        /// </summary>
        private static string FormatAnalysis(AnalysisCacheRecord analysis)
        {
            if (analysis.Status == "완료")
                return string.Format("완료 · 참조 {0}", analysis.ReferenceCount);
            if (analysis.Status == "주의")
                return string.Format("완료 · 주의 · 참조 {0} · 확인 필요 {1}", analysis.ReferenceCount, analysis.UnresolvedCount);
            if (analysis.Status == "미해석")
                return string.Format("완료 · 미해석 · 참조 {0} · 미해석 {1}", analysis.ReferenceCount, analysis.UnresolvedCount);
            if (analysis.Status == "엔진 응답 없음")
                return "실패 · 엔진 응답 없음";
            if (analysis.Status == "시간초과")
                return "실패 · 시간초과(구버전)";
            if (analysis.Status == "배치 중단")
                return "실패 · 분석 중단(구버전)";
            if (analysis.Status == "중지됨")
                return "중지됨";
            if (analysis.Status == "실패")
                return "실패";
            return analysis.Status;
        }

        /// <summary>
        /// A "실패" extraction shows its copy-error count only when that count is above 0. An
        /// unmatched status is shown verbatim.
        /// </summary>
        private static string FormatExtraction(ExtractionCacheRecord extraction)
        {
            if (extraction.Status == "완료")
                return string.Format("완료 · {0}개", extraction.CopiedCount);
            if (extraction.Status == "확인 필요")
                return string.Format("완료 · 확인 필요 · 복사 {0} · 미확인 {1}", extraction.CopiedCount, extraction.UnverifiedCount);
            if (extraction.Status == "실패")
                return extraction.CopyFailureCount > 0
                    ? string.Format("실패 · 복사오류 {0}", extraction.CopyFailureCount)
                    : "실패";
            if (extraction.Status == "중지됨")
                return "중지됨";
            if (extraction.Status == "추출 중")
                return "추출 중";
            return extraction.Status;
        }

        /// <summary>
        /// "주의" and "중지됨" are orange and the failure statuses red. Any other status falls to
        /// Pending, shown gray.
        /// </summary>
        private static CellState GetAnalysisCellState(AnalysisCacheRecord analysis)
        {
            if (analysis.Status == "완료") return CellState.Success;
            if (analysis.Status == "주의") return CellState.Warning;
            if (analysis.Status == "미해석") return CellState.Failure;
            if (analysis.Status == "실패") return CellState.Failure;
            if (analysis.Status == "엔진 응답 없음") return CellState.Failure;
            if (analysis.Status == "시간초과") return CellState.Failure;
            if (analysis.Status == "배치 중단") return CellState.Failure;
            if (analysis.Status == "중지됨") return CellState.Warning;
            return CellState.Pending;
        }

        private static CellState GetExtractionCellState(ExtractionCacheRecord extraction)
        {
            if (extraction.Status == "완료") return CellState.Success;
            if (extraction.Status == "확인 필요") return CellState.Warning;
            if (extraction.Status == "실패") return CellState.Failure;
            if (extraction.Status == "중지됨") return CellState.Warning;
            if (extraction.Status == "추출 중") return CellState.Working;
            return CellState.Pending;
        }

        private static Color GetCellColor(CellState state)
        {
            if (state == CellState.Success) return Color.DarkGreen;
            if (state == CellState.Warning) return Color.DarkOrange;
            if (state == CellState.Recheck) return Color.Magenta;
            if (state == CellState.Failure) return Color.Firebrick;
            if (state == CellState.Working) return Color.RoyalBlue;
            return SystemColors.GrayText;
        }

        /// <summary>
        /// Adds a sub-item when the row has fewer than two cells, so index 1 exists before it is
        /// written.
        /// </summary>
        private static void SetAnalysisCell(ListViewItem item, string text, CellState state)
        {
            if (item.SubItems.Count < 2) item.SubItems.Add(string.Empty);
            item.SubItems[1].Text = text;
            item.SubItems[1].ForeColor = GetCellColor(state);
        }

        /// <summary>
        /// A loop is used because a row may be short by more than one cell; it pads until index 2
        /// exists.
        /// </summary>
        private static void SetExtractionCell(ListViewItem item, string text, CellState state)
        {
            while (item.SubItems.Count < 3) item.SubItems.Add(string.Empty);
            item.SubItems[2].Text = text;
            item.SubItems[2].ForeColor = GetCellColor(state);
        }

        /// <summary>
        /// The right button only sets up the context menu and cancels any drag. A left press on a
        /// row arms a drag selection, and any other press clears it.
        /// </summary>
        private void ListMouseDown(object sender, MouseEventArgs e)
        {
            ListViewItem hit = _list.GetItemAt(e.X, e.Y);
            if (e.Button == MouseButtons.Right)
            {
                _contextItem = hit;
                // If the clicked row is already selected, the multi-selection is kept and the menu
                // acts on all of it. Otherwise the selection collapses to the clicked row.
                if (hit != null && !hit.Selected)
                {
                    foreach (ListViewItem item in _list.SelectedItems.Cast<ListViewItem>().ToList()) item.Selected = false;
                    hit.Selected = true;
                    hit.Focused = true;
                }
                EndDragSelection();
                return;
            }

            if (e.Button != MouseButtons.Left || hit == null)
            {
                EndDragSelection();
                return;
            }

            // A left press on a row only records the anchor. Selecting by drag starts later in
            // ListMouseMove, once the threshold is passed.
            _dragStartPoint = e.Location;
            _dragAnchorIndex = hit.Index;
            _dragLastIndex = hit.Index;
            _dragSelecting = false;
        }

        private void ListMouseMove(object sender, MouseEventArgs e)
        {
            // Runs only while the left button is held after an armed press. Moves without a press,
            // or after a press on empty space, do nothing.
            if ((e.Button & MouseButtons.Left) == 0 || _dragAnchorIndex < 0) return;

            if (!_dragSelecting)
            {
                // Example: with a drag size of 4 by 4, a move of 2 pixels along either axis starts
                // drag selection, because 2 < 2 is false.
                Size drag = SystemInformation.DragSize;
                if (Math.Abs(e.X - _dragStartPoint.X) < drag.Width / 2
                    && Math.Abs(e.Y - _dragStartPoint.Y) < drag.Height / 2)
                {
                    return;
                }
                _dragSelecting = true;
            }

            // Clamps the cursor into the client area, so a cursor dragged outside the list still
            // probes a point inside it. If no row is there, the step is skipped.
            int y = Math.Max(0, Math.Min(e.Y, Math.Max(0, _list.ClientSize.Height - 1)));
            int x = Math.Max(0, Math.Min(e.X, Math.Max(0, _list.ClientSize.Width - 1)));
            ListViewItem hit = _list.GetItemAt(x, y);
            if (hit == null || hit.Index == _dragLastIndex) return;

            // Every row between the anchor and the row under the cursor, inclusive, is selected,
            // and all others are deselected. Example: anchor 5 and cursor on row 2 select rows 2
            // through 5.
            int first = Math.Min(_dragAnchorIndex, hit.Index);
            int last = Math.Max(_dragAnchorIndex, hit.Index);
            _list.BeginUpdate();
            try
            {
                foreach (ListViewItem item in _list.Items)
                {
                    item.Selected = item.Index >= first && item.Index <= last;
                }
                hit.Focused = true;
                hit.EnsureVisible();
            }
            finally { _list.EndUpdate(); }
            _dragLastIndex = hit.Index;
        }

        private void EndDragSelection()
        {
            _dragSelecting = false;
            _dragAnchorIndex = -1;
            _dragLastIndex = -1;
        }

        /// <summary>
        /// Ctrl+A selects every row. The key is marked handled so the list does not process it
        /// further.
        /// </summary>
        private void ListKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem item in _list.Items) item.Selected = true;
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        }

        /// <summary>
        /// Flips every box, then saves once. The flag keeps ItemChecked from saving on each item,
        /// and an empty list or an active run makes this a no-op.
        /// </summary>
        private void InvertChecks()
        {
            if (_running || _list.Items.Count == 0) return;
            _loadingMods = true;
            _list.BeginUpdate();
            try
            {
                foreach (ListViewItem item in _list.Items)
                    item.Checked = !item.Checked;
            }
            finally { _list.EndUpdate(); _loadingMods = false; }
            SaveSelections();
            _store.Save();
        }

        /// <summary>
        /// The selection is copied to a list before the boxes change, then checks are saved once.
        /// </summary>
        private void SetSelectedChecks(bool check)
        {
            if (_running || _list.SelectedItems.Count == 0) return;
            var items = _list.SelectedItems.Cast<ListViewItem>().ToList();
            _loadingMods = true;
            try
            {
                foreach (ListViewItem item in items)
                    item.Checked = check;
            }
            finally { _loadingMods = false; }
            SaveSelections();
            _store.Save();
        }

        /// <summary>
        /// Example with rows A, B and C, where B is selected: true leaves only B checked; false
        /// unchecks B and checks A and C.
        /// </summary>
        private void SetOnlySelectedChecks(bool selectedChecked)
        {
            if (_running || _list.SelectedItems.Count == 0) return;
            var selected = new HashSet<ListViewItem>(_list.SelectedItems.Cast<ListViewItem>());
            _loadingMods = true;
            try
            {
                foreach (ListViewItem item in _list.Items)
                    item.Checked = selected.Contains(item) ? selectedChecked : !selectedChecked;
            }
            finally { _loadingMods = false; }
            SaveSelections();
            _store.Save();
        }

        private void SetAllChecks(bool check)
        {
            if (_running) return;
            _loadingMods = true;
            try { foreach (ListViewItem item in _list.Items) item.Checked = check; }
            finally { _loadingMods = false; }
            SaveSelections();
            _store.Save();
        }

        /// <summary>
        /// Marks each selected mod "Confirmed" or "Recheck" and redraws its row. Rows without a
        /// mod, and mods whose analysis or extraction is not reviewable, are skipped and counted
        /// for the status line.
        /// </summary>
        private void SetManualReviewForSelected(bool confirmed)
        {
            if (_running || _list.SelectedItems.Count == 0) return;
            var items = _list.SelectedItems.Cast<ListViewItem>().ToList();
            string dataRoot = PathResolver.ResolveCascDataRoot(_cascPath.Text);
            int changed = 0;
            int skippedUnreviewable = 0;
            int logDeleteFailures = 0;
            foreach (var item in items)
            {
                var mod = item.Tag as ModIdentity;
                if (mod == null)
                {
                    skippedUnreviewable++;
                    continue;
                }
                var analysis = _store.GetValidAnalysis(mod);
                var extraction = _store.GetCachedExtractionSameMod(mod);
                bool analysisReviewable = analysis != null && IsManuallyReviewableAnalysis(analysis);
                // A mod with no extraction yet still qualifies. An existing extraction must be
                // "완료" or "확인 필요".
                bool extractionReviewable = extraction == null || IsManuallyReviewableExtraction(extraction);
                if (!analysisReviewable || !extractionReviewable)
                {
                    skippedUnreviewable++;
                    continue;
                }

                _store.SetManualReviewStatus(mod, confirmed ? "Confirmed" : "Recheck");
                // Confirming also deletes log.txt from the mod's folder if it is there. A failed
                // delete is only counted and does not stop the confirmation.
                if (confirmed)
                {
                    string logPath = Path.Combine(mod.Path, "log.txt");
                    try { if (File.Exists(logPath)) File.Delete(logPath); }
                    catch { logDeleteFailures++; }
                }
                ApplyCachedStatus(item, mod, dataRoot);
                changed++;
            }
            if (confirmed)
            {
                _status.Text = logDeleteFailures > 0
                    ? string.Format("수동확인 {0}개 · log.txt 삭제 실패 {1}개", changed, logDeleteFailures)
                    : string.Format("수동확인 {0}개", changed) + (skippedUnreviewable > 0 ? string.Format(" · 실제 실패/미분석 제외 {0}개", skippedUnreviewable) : string.Empty);
            }
            else
            {
                _status.Text = string.Format("재확인 지정 {0}개", changed) + (skippedUnreviewable > 0 ? string.Format(" · 실제 실패/미분석 제외 {0}개", skippedUnreviewable) : string.Empty);
            }
        }

        /// <summary>
        /// Uses the right-clicked row, not the selection. A click on empty space leaves
        /// _contextItem null, and nothing opens.
        /// </summary>
        private void OpenContextModFolder()
        {
            var mod = _contextItem?.Tag as ModIdentity;
            if (mod == null) return;
            OpenModFolder(mod);
        }

        /// <summary>
        /// The folder is opened through the shell. A missing folder or a shell error is shown in a
        /// message box.
        /// </summary>
        private void OpenModFolder(ModIdentity mod)
        {
            try
            {
                if (!Directory.Exists(mod.Path))
                {
                    MessageBox.Show(this, "모드 폴더를 찾을 수 없습니다.", "폴더 열기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = mod.Path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "폴더 열기 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// GetDirectoryName returns null for a root path or a null input, and
        /// AppContext.BaseDirectory is used in that case.
        /// </summary>
        private void OpenProgramRootFolder()
        {
            string root = Path.GetDirectoryName(FrameworkCompat.ExecutablePath) ?? AppContext.BaseDirectory;
            OpenFolderPath(root, "프로그램 루트 폴더");
        }

        private void OpenFolderPath(string rawPath, string label)
        {
            try
            {
                if (rawPath == null || rawPath.Trim().Length == 0)
                {
                    MessageBox.Show(this, label + "가 지정되지 않았습니다.", "폴더 열기", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // GetFullPath resolves a relative path against the process's current directory.
                // Paths it rejects throw and reach the catch below.
                string path = Path.GetFullPath(rawPath.Trim());
                if (!Directory.Exists(path))
                {
                    MessageBox.Show(this, label + "를 찾을 수 없습니다.\n" + path, "폴더 열기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "폴더 열기 실패", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Opens the detail dialog only when exactly one row is selected and that row holds a mod.
        /// Either cached record may be null.
        /// </summary>
        private void ShowSelectedModDetail()
        {
            if (_list.SelectedItems.Count != 1) return;
            var mod = _list.SelectedItems[0].Tag as ModIdentity;
            if (mod == null) return;
            var analysis = _store.GetValidAnalysis(mod);
            var extraction = _store.GetCachedExtractionSameMod(mod);
            using (var form = new AnalysisDetailForm(mod, analysis, extraction)) form.ShowDialog(this);
        }

        /// <summary>
        /// Returns mods in the list's current display order, which follows any column sort.
        /// </summary>
        private List<ModIdentity> GetCheckedMods()
        {
            var mods = new List<ModIdentity>();
            foreach (ListViewItem item in _list.Items)
                if (item.Checked && item.Tag is ModIdentity mod) mods.Add(mod);
            return mods;
        }

        private List<ModIdentity> GetRowSelectedMods()
        {
            return _list.SelectedItems.Cast<ListViewItem>()
                .Where(item => item.Tag is ModIdentity).Select(item => (ModIdentity)item.Tag).ToList();
        }

        /// <summary>
        /// Linear search by CacheKey, compared case-insensitively, so a row is found even when its
        /// tag is a different ModIdentity instance for the same mod.
        /// </summary>
        private ListViewItem FindItem(ModIdentity mod)
        {
            foreach (ListViewItem item in _list.Items)
            {
                var candidate = item.Tag as ModIdentity;
                if (candidate != null && string.Equals(candidate.CacheKey, mod.CacheKey, StringComparison.OrdinalIgnoreCase)) return item;
            }
            return null;
        }

        /// <summary>
        /// Acts on the checked boxes. Settings are saved first so that the stored paths and
        /// selections match the run.
        /// </summary>
        private async Task AnalyzeSelectedAsync()
        {
            if (_running) return;
            SaveSettings();
            var selected = GetCheckedMods();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "분석할 모드의 체크박스를 선택하세요.", "모드 선택", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await AnalyzeModsAsync(selected);
        }

        /// <summary>
        /// Acts on the highlighted rows instead of the checks. When no selected row holds a mod, it
        /// returns silently.
        /// </summary>
        private async Task AnalyzeSelectedRowsAsync()
        {
            if (_running) return;
            var selected = GetRowSelectedMods();
            if (selected.Count == 0) return;
            SaveSettings();
            await AnalyzeModsAsync(selected);
        }

        /// <summary>
        /// The whole batch runs inside one cache batch scope from the store. The finally block,
        /// including EndOperation's save, runs before that scope ends.
        /// </summary>
        private async Task AnalyzeModsAsync(IReadOnlyList<ModIdentity> selected)
        {
            BeginOperation("분석 중");
            using (_store.BeginCacheBatch())
            {
            foreach (var mod in selected)
            {
                var item = FindItem(mod);
                if (item != null) SetAnalysisCell(item, "분석 대기", CellState.Working);
            }
            // completedKeys counts distinct mods, so repeated outcomes for the same mod do not
            // advance the bar. With 3 mods, the bar reads 33, 67 and 100.
            var completedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var observedOutcomes = new List<AnalysisOutcome>();
            string batchError = null;
            // Handles each outcome as it arrives: it records the outcome, updates the row and
            // progress, and stores the record unless the outcome was cancelled.
            var progress = new InlineProgress<AnalysisOutcome>(outcome =>
            {
                observedOutcomes.Add(outcome);
                var item = FindItem(outcome.Mod);
                if (item != null) SetAnalysisCell(item, FormatAnalysis(outcome.Record), GetAnalysisCellState(outcome.Record));
                if (completedKeys.Add(outcome.Mod.CacheKey))
                    _progress.Value = FrameworkCompat.Clamp((int)Math.Round(completedKeys.Count * 100.0 / selected.Count), 0, 100);
                // Cancelled outcomes update the cell but are not stored. The earlier cached record
                // stays and is shown again by RefreshCachedItems in the finally block.
                if (!outcome.Cancelled)
                {
                    _store.PutAnalysis(outcome.Mod, outcome.Record);
                    if (item != null) ApplyCachedStatus(item, outcome.Mod, PathResolver.ResolveCascDataRoot(_cascPath.Text));
                }
            });

            try
            {
                string dataRoot = PathResolver.ResolveCascDataRoot(_cascPath.Text);
                // Any returned outcome that was not already reported through progress, matched by
                // CacheKey, is reported now so it is shown and stored. The status line then
                // reflects cancellation, or whether a returned outcome is "엔진 응답 없음" or "실패".
                var abnormal = await AnalysisCoordinator.AnalyzeAsync(selected, dataRoot, progress, _cts.Token);
                foreach (var outcome in abnormal)
                    if (!observedOutcomes.Any(x => string.Equals(x.Mod.CacheKey, outcome.Mod.CacheKey, StringComparison.OrdinalIgnoreCase)))
                        progress.Report(outcome);
                if (_cts.IsCancellationRequested) _status.Text = "분석 중지됨";
                else if (abnormal.Any(x => x.Record.Status == "엔진 응답 없음" || x.Record.Status == "실패")) _status.Text = "분석 종료 · 실패 포함";
                else _status.Text = "분석 완료";
            }
            catch (Exception ex)
            {
                // The full exception text is kept and passed to the report log in the finally
                // block.
                batchError = ex.ToString();
                _status.Text = "분석 실패";
            }
            finally
            {
                // The report is written while _cts still exists, because EndOperation disposes it.
                // Then the controls are re-enabled and settings saved, the rows are redrawn from
                // the cache, and the bar is shown full.
                AnalysisReportLog.Write(selected, observedOutcomes, _cts != null && _cts.IsCancellationRequested, batchError);
                EndOperation();
                RefreshCachedItems();
                CompleteProgressAndScheduleReset();
            }
            }
        }

        /// <summary>
        /// Acts on the checked boxes, like AnalyzeSelectedAsync. The data root is checked later, in
        /// ExtractModsAsync.
        /// </summary>
        private async Task ExtractSelectedAsync()
        {
            if (_running) return;
            SaveSettings();
            var selected = GetCheckedMods();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "추출할 모드의 체크박스를 선택하세요.", "모드 선택", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            await ExtractModsAsync(selected);
        }

        /// <summary>
        /// Acts on the highlighted rows. When no selected row holds a mod, it returns silently.
        /// </summary>
        private async Task ExtractSelectedRowsAsync()
        {
            if (_running) return;
            var selected = GetRowSelectedMods();
            if (selected.Count == 0) return;
            SaveSettings();
            await ExtractModsAsync(selected);
        }

        /// <summary>
        /// Returns with a warning before starting if no data root resolves. Mods without a "완료" or
        /// "주의" analysis are marked "분석 완료 필요" and left out, and a message is shown if none remain.
        /// </summary>
        private async Task ExtractModsAsync(IReadOnlyList<ModIdentity> requestedMods)
        {
            string dataRoot = PathResolver.ResolveCascDataRoot(_cascPath.Text);
            if (string.IsNullOrEmpty(dataRoot))
            {
                MessageBox.Show(this, "CascView 폴더에서 순정 data 루트를 찾지 못했습니다.\nCascView 폴더와 work\\data\\data 구조를 확인하세요.", "CascView 경로 오류", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selected = new List<ModIdentity>();
            foreach (var mod in requestedMods)
            {
                string analysisStatus = _store.GetValidAnalysis(mod)?.Status;
                if (analysisStatus == "완료" || analysisStatus == "주의")
                {
                    selected.Add(mod);
                }
                else
                {
                    var item = FindItem(mod);
                    if (item != null) SetExtractionCell(item, "분석 완료 필요", CellState.Warning);
                }
            }
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "분석이 완료되었거나 비치명적 '주의' 상태인 모드만 추출할 수 있습니다. 빨간 '미해석/실패' 상태는 먼저 분석기를 보강해야 합니다.", "추출 불가", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            BeginOperation("추출 중");
            using (_store.BeginCacheBatch())
            {
            try
            {
            int processed = 0;
            foreach (var mod in selected)
            {
                // Cancellation is checked only between mods. A mod already being extracted depends
                // on the token passed to Extract.
                if (_cts.IsCancellationRequested) break;
                var item = FindItem(mod);
                var analysis = _store.GetValidAnalysis(mod);
                string analysisStatus = analysis?.Status;
                // The analysis status is read again just before each mod. A mod that no longer
                // qualifies is marked and skipped, but still counts toward progress.
                if (analysisStatus != "완료" && analysisStatus != "주의")
                {
                    if (item != null) SetExtractionCell(item, "분석 완료 필요", CellState.Warning);
                    processed++;
                    _progress.Value = FrameworkCompat.Clamp((int)Math.Round(processed * 100.0 / selected.Count), 0, 100);
                    continue;
                }
                if (item != null) SetExtractionCell(item, "추출 중", CellState.Working);
                _status.Text = "추출 중: " + mod.Name;
                // Extraction runs on the thread pool so the window stays responsive. The await
                // resumes on the UI thread, where the cells and progress bar are updated.
                ExtractionOutcome outcome = await Task.Run(() => VanillaExtractor.Extract(mod, analysis, dataRoot, _cts.Token));
                // A "중지됨" result is not stored, so the previous cached extraction stays. The cell
                // shows "중지됨" until the next refresh.
                if (outcome.Record.Status != "중지됨")
                    _store.PutExtraction(mod, outcome.Record);
                if (item != null)
                {
                    if (outcome.Record.Status == "중지됨") SetExtractionCell(item, "중지됨", CellState.Warning);
                    else ApplyCachedStatus(item, mod, dataRoot);
                }
                processed++;
                _progress.Value = FrameworkCompat.Clamp((int)Math.Round(processed * 100.0 / selected.Count), 0, 100);
            }
            _status.Text = _cts.IsCancellationRequested ? "추출 중지됨" : "추출 완료";
            }
            finally { EndOperation(); CompleteProgressAndScheduleReset(); }
            }
        }

        /// <summary>
        /// Shows a full bar now and restarts the timer, so the bar drops to 0 after 700 ms unless a
        /// new run begins first.
        /// </summary>
        private void CompleteProgressAndScheduleReset()
        {
            _progressResetTimer.Stop();
            _progress.Value = 100;
            _progressResetTimer.Start();
        }
        /// <summary>
        /// Stopping the reset timer keeps a pending reset from the previous run from firing during
        /// the new one. A fresh token source is created for each run.
        /// </summary>
        private void BeginOperation(string status)
        {
            _progressResetTimer.Stop();
            _running = true;
            _cts = new CancellationTokenSource();
            _analyzeButton.Enabled = false;
            _extractButton.Enabled = false;
            _stopButton.Enabled = true;
            _progress.Value = 0;
            _status.Text = status;
        }

        /// <summary>
        /// Disposes and clears the token source, then saves settings. This also stores the checks
        /// changed during the run, which ItemChecked skipped.
        /// </summary>
        private void EndOperation()
        {
            _running = false;
            _analyzeButton.Enabled = true;
            _extractButton.Enabled = true;
            _stopButton.Enabled = false;
            if (_cts != null) { _cts.Dispose(); _cts = null; }
            SaveSettings();
        }

        /// <summary>
        /// Stop is disabled at once so it cannot be pressed twice. Buttons are re-enabled only when
        /// the run ends through EndOperation.
        /// </summary>
        private void StopCurrentOperation()
        {
            if (!_running || _cts == null) return;
            _stopButton.Enabled = false;
            _status.Text = "중지 요청됨";
            _cts.Cancel();
        }

        /// <summary>
        /// Sizes the form to the saved size, at least 760 by 520, shrunk to fit the working area of
        /// the screen under the cursor. Example: at 144 DPI the margin is 18; a 1920 by 1040 area
        /// with a saved size of 1200 by 800 keeps 1200 by 800.
        /// </summary>
        private void ApplyWorkingAreaBounds()
        {
            var settings = _store.State.Settings;
            Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            if (workingArea.Width <= 0 || workingArea.Height <= 0) return;

            int margin = Math.Max(8, (int)Math.Round(12 * FrameworkCompat.GetDeviceDpi(this) / 96.0));
            int desiredWidth = Math.Max(760, settings.WindowWidth);
            int desiredHeight = Math.Max(520, settings.WindowHeight);
            int width = Math.Min(desiredWidth, Math.Max(640, workingArea.Width - margin * 2));
            int height = Math.Min(desiredHeight, Math.Max(480, workingArea.Height - margin * 2));
            width = Math.Min(width, workingArea.Width);
            height = Math.Min(height, workingArea.Height);
            MinimumSize = new Size(
                Math.Min(760, workingArea.Width),
                Math.Min(520, workingArea.Height));
            MaximizedBounds = workingArea;
            Size = new Size(width, height);

            int x = settings.WindowX;
            int y = settings.WindowY;
            // The saved position is used only if the whole window fits inside the working area.
            // Otherwise the window is centred; in the example above, at 360 pixels from the area's
            // left edge.
            if (x >= workingArea.Left && y >= workingArea.Top && x + width <= workingArea.Right && y + height <= workingArea.Bottom)
                Location = new Point(x, y);
            else
                Location = new Point(workingArea.Left + Math.Max(0, (workingArea.Width - width) / 2), workingArea.Top + Math.Max(0, (workingArea.Height - height) / 2));
        }


        /// <summary>
        /// Uses the executable's associated icon. Any failure is ignored and the default form icon
        /// stays.
        /// </summary>
        private void TryApplyExecutableIcon()
        {
            try
            {
                var icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (icon != null) Icon = icon;
            }
            catch { }
        }

        /// <summary>
        /// May be called from another thread. In that case it re-posts itself to the UI thread with
        /// BeginInvoke and returns; a disposed form is ignored.
        /// </summary>
        internal void RestoreAndActivateFromSecondInstance()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RestoreAndActivateFromSecondInstance));
                return;
            }
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            BringToFront();
            Activate();
            // Setting TopMost on and then back to its original value raises the window above
            // others, while leaving its final TopMost value unchanged.
            bool originalTopMost = TopMost;
            if (!originalTopMost) TopMost = true;
            TopMost = originalTopMost;
            BringToFront();
            Activate();
        }

        /// <summary>
        /// Calls the handler synchronously on whatever thread calls Report, with no marshalling,
        /// unlike Progress&lt;T&gt;.
        /// </summary>
        private sealed class InlineProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;
            public InlineProgress(Action<T> handler) { _handler = handler; }
            public void Report(T value) { _handler(value); }
        }

        /// <summary>
        /// Compares the text of one column with a culture-aware, case-insensitive comparison, and
        /// negates the result for descending order.
        /// </summary>
        private sealed class ListViewTextComparer : IComparer
        {
            private readonly int _column;
            private readonly int _direction;
            public ListViewTextComparer(int column, bool ascending) { _column = column; _direction = ascending ? 1 : -1; }
            public int Compare(object x, object y)
            {
                var left = x as ListViewItem;
                var right = y as ListViewItem;
                string a = GetText(left, _column);
                string b = GetText(right, _column);
                return _direction * StringComparer.CurrentCultureIgnoreCase.Compare(a, b);
            }
            private static string GetText(ListViewItem item, int column)
            {
                // A missing item or cell compares as an empty string, so it sorts first in
                // ascending order.
                if (item == null || column < 0 || column >= item.SubItems.Count) return string.Empty;
                return item.SubItems[column].Text ?? string.Empty;
            }
        }
    }
}
