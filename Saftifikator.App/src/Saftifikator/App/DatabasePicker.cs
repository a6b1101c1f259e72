/*
 * A modal dialog lists the databases it is given and rebuilds that list through Fill each time the
 * search text changes, keeping one row highlighted whenever any row matches. Arrow and page keys
 * in the search box move that highlight. Enter, through the accept button, or activating a row
 * calls Choose, which stores the row's entry in Selected and closes with OK. FitColumns resizes
 * the columns when the form is shown and whenever the list resizes.
 */
using Saftifikator.Core.Delta;

namespace Saftifikator.App;

/// <summary>
/// A type-ahead picker over the databases on a Делта Про server, matching the name the user
/// types as the Делта Про search box matches it.
/// </summary>
internal sealed class DatabasePicker : Form
{
    private readonly IReadOnlyList<DeltaDatabaseInfo> _all;
    private readonly string _current;

    private readonly TextBox _filter;
    private readonly Label _count;
    private readonly ListView _list;
    private readonly Button _ok;
    private readonly Button _cancel;
    /// <summary>
    /// True while FitColumns is running, so a Resize raised by its own width changes returns at
    /// once instead of re-entering.
    /// </summary>
    private bool _fitting;

    /// <summary>The database the user chose.</summary>
    public DeltaDatabaseInfo? Selected { get; private set; }

    /// <summary>
    /// The server name is used only in the title; currentDatabase is the database name highlighted
    /// when the list is first filled.
    /// </summary>
    public DatabasePicker(IReadOnlyList<DeltaDatabaseInfo> all, string currentDatabase, string server, Icon? icon)
    {
        _all = all;
        _current = currentDatabase;

        _filter = new TextBox
        {
            Dock = DockStyle.Fill,
            PlaceholderText = "име на фирмата, ЕИК, код или име на базата",
            Margin = new Padding(0, 3, 12, 8),
        };
        _count = new Label
        {
            AutoSize = true,
            ForeColor = System.Drawing.Color.DimGray,
            Margin = new Padding(0, 7, 0, 0),
        };

        _list = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HideSelection = false,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
        };
        _list.Columns.Add("Фирма (както е в Делта Про)");
        _list.Columns.Add("Код");
        _list.Columns.Add("ЕИК");
        _list.Columns.Add("База в SQL Server");

        _ok = new Button { Text = "Отвори базата", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.System, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(8, 0, 0, 0) };
        _cancel = new Button { Text = "Отказ", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.System, DialogResult = DialogResult.Cancel, Padding = new Padding(10, 4, 10, 4), Margin = new Padding(8, 0, 0, 0) };

        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Базите на Делта Про на " + server;
        if (icon != null)
            Icon = icon;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new System.Drawing.Size(900, 520);
        MinimumSize = new System.Drawing.Size(600, 360);
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = System.Drawing.Color.FromArgb(246, 245, 240);
        Padding = new Padding(12);

        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label { Text = "Търси:", AutoSize = true, Margin = new Padding(0, 7, 8, 0) });
        layout.Controls.Add(_filter);
        layout.Controls.Add(_count);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0) };
        _ok.Font = new System.Drawing.Font(_ok.Font, System.Drawing.FontStyle.Bold);
        buttons.Controls.Add(_cancel);
        buttons.Controls.Add(_ok);

        Controls.Add(_list);
        Controls.Add(buttons);
        Controls.Add(layout);

        // Docking lays out controls from the back of the z-order, so bringing the fill-docked list
        // to the front makes it take only the space left between the top search row and the bottom
        // button bar.
        _list.BringToFront();

        // Because the OK button is the accept button, Enter pressed in the search box opens the
        // highlighted base.
        AcceptButton = _ok;
        CancelButton = _cancel;
        ResumeLayout(true);

        // Type-ahead: search as you type, Up and Down move the highlight while focus stays
        // in the box, and Enter opens the highlighted base.
        _filter.TextChanged += (_, _) => Fill();
        _filter.KeyDown += OnFilterKey;
        _list.SelectedIndexChanged += (_, _) => _ok.Enabled = _list.SelectedItems.Count > 0;
        _list.ItemActivate += (_, _) => Choose();
        _list.Resize += (_, _) => FitColumns();
        _ok.Click += (_, _) => Choose();

        Shown += (_, _) =>
        {
            FitColumns();
            _filter.Focus();
        };

        // Fills the list before the form is shown, so the count label, highlight and OK state are
        // ready on first paint.
        Fill();
    }

    private void Fill()
    {
        // Keep the highlight where the user left it as they type; the current base otherwise,
        // so opening the picker points at the one that is open.
        string keep = (_list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as DeltaDatabaseInfo : null)?.Database
            ?? _current;

        // BeginUpdate and EndUpdate keep the list from repainting for every cleared and re-added
        // row.
        _list.BeginUpdate();
        _list.Items.Clear();

        foreach (var info in _all)
        {
            if (!info.Matches(_filter.Text))
                continue;

            // The Tag keeps the entry itself, so Choose and the anchor search below can read it
            // back from the row.
            _list.Items.Add(new ListViewItem(new[] { info.NameWithCompany, info.Code, info.Eik, info.Database }) { Tag = info });
        }

        if (_list.Items.Count > 0)
        {
            // If the kept base was filtered out, the first match is highlighted instead, so Enter
            // always has a row to open while anything matches.
            ListViewItem? anchor = _list.Items.Cast<ListViewItem>()
                .FirstOrDefault(i => ((DeltaDatabaseInfo)i.Tag!).Database == keep);
            (anchor ?? _list.Items[0]).Selected = (anchor ?? _list.Items[0]).Focused = true;
            (anchor ?? _list.Items[0]).EnsureVisible();
        }

        _list.EndUpdate();

        int shown = _list.Items.Count;
        int total = _all.Count;
        // The word follows the total, not the shown count: 3 matches out of 120 read "3 от 120
        // бази", and a single base reads "1 база".
        _count.Text = shown == total ? $"{total} {Word(total)}" : $"{shown} от {total} {Word(total)}";
        // With no matches nothing is selected, so OK is disabled.
        _ok.Enabled = _list.SelectedItems.Count > 0;
    }

    private static string Word(int n) => n == 1 ? "база" : "бази";

    private void OnFilterKey(object? sender, KeyEventArgs e)
    {
        int move = e.KeyCode switch
        {
            Keys.Down => 1,
            Keys.Up => -1,
            Keys.PageDown => 10,
            Keys.PageUp => -10,
            _ => 0,
        };

        if (move != 0 && _list.Items.Count > 0)
        {
            // With no selection the start is -1, so Down lands on row 0; the clamp keeps moves in
            // range, so PageDown from row 5 of 8 rows stops at row 7 and Up from row 0 stays at 0.
            int next = Math.Clamp((_list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1) + move, 0, _list.Items.Count - 1);
            _list.Items[next].Selected = _list.Items[next].Focused = true;
            _list.Items[next].EnsureVisible();
            // Marks the key as used so the text box does not also handle it and move its caret.
            e.Handled = e.SuppressKeyPress = true;
        }
    }

    private void Choose()
    {
        // Guards both callers: the OK click and row activation do nothing without a selected row.
        if (_list.SelectedItems.Count == 0)
            return;

        Selected = (DeltaDatabaseInfo)_list.SelectedItems[0].Tag!;
        DialogResult = DialogResult.OK;
        Close();
    }

    private void FitColumns()
    {
        // Skips the sizing when it is already running, when fewer than four columns exist, or
        // while the list has no width.
        if (_fitting || _list.Columns.Count < 4 || _list.ClientSize.Width <= 0)
            return;

        _fitting = true;
        try
        {
            // The three short columns keep a fixed width scaled to the monitor; the company
            // column takes what is left.
            int code = (int)(60 * AutoScaleFactor.Width);
            int eik = (int)(120 * AutoScaleFactor.Width);
            int database = (int)(240 * AutoScaleFactor.Width);

            _list.Columns[1].Width = code;
            _list.Columns[2].Width = eik;
            _list.Columns[3].Width = database;
            // At scale 1, an 876-pixel list with a 17-pixel scroll bar gives the company column
            // 876 − 60 − 120 − 240 − 17 = 439; a narrow list never takes it below 200 scaled
            // pixels.
            _list.Columns[0].Width = Math.Max((int)(200 * AutoScaleFactor.Width), _list.ClientSize.Width - code - eik - database - SystemInformation.VerticalScrollBarWidth);
        }
        finally
        {
            _fitting = false;
        }
    }
}
