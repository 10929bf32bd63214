/*
 * Runs a dialog where the user maps each parameter of a generated initializer to one of the
 * class's own fields, to a parameter of a chosen base-class constructor, to a new field, or to
 * nothing, and picks how new field names are formatted. The constructor builds one radio group per
 * base class and one table row per parameter. PopulateRelatedTypeCombo then fills every row's
 * combo from the own fields and from the parameters of each base's selected constructor. Radio
 * changes rebuild the combos and combo changes only revalidate; both go through
 * TryBuildingOpFromUI, which marks duplicate mappings with warning icons. On accept the naming
 * settings are saved and the same method builds the InitializerResult that Result returns.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CppLanguageService;
using CppProjectEngine.Settings;

internal class BuildInitializerListForm : DialogBase
{
    /// <summary>
    /// Holds one entry per base in the spec: the index of the constructor picked for that base, set
    /// by RouteHandler when a radio option becomes checked. It is allocated only when the spec has
    /// bases.
    /// </summary>
    public int[] selectedIndices;

    /// <summary>
    /// These three arrays run parallel to mProject.c: row i holds the new parameter name, its
    /// target combo and its status icon.
    /// </summary>
    private TextBox[] newParameterNames;
    private ComboBox[] relatedTypeCombo;
    private PictureBox[] okMarkPictures;
    private InitializerSpec mProject;
    private CppFileSession mSettings;
    /// <summary>
    /// Filled only by a successful OnAccept; stays null if the dialog is cancelled.
    /// </summary>
    private ResultTypes.InitializerResult mOp;

    private System.ComponentModel.IContainer components;
    private GroupBox grpBaseClasses;
    private GroupBox groupBox1;
    private TableLayoutPanel tableLayoutPanel1;
    private GroupBox groupBox2;
    private CheckBox cbStripPrefix;
    private ComboBox cbFieldCase;
    private TextBox txtFieldPrefix;
    private Label label2;
    private Label label1;

    public BuildInitializerListForm(InitializerSpec project, CppFileSession settings, string[] parameterNames)
    {
        InitializeComponent();

        var originalImages = settings.Engine.j3;
        this.mSettings = settings;
        mProject = project;
        txtFieldPrefix.Text = settings.LanguageService.Settings.Refactoring.FieldPrefix;
        cbFieldCase.SelectedIndex = (int)settings.LanguageService.Settings.Refactoring.FieldCase;
        cbStripPrefix.Checked = settings.LanguageService.Settings.Refactoring.StripPrefixes;

        base.SuspendLayout();

        // Counts the bases that have at least one constructor; when none do, the base-class group
        // is hidden.
        int bases = 0;
        if (project.b != null && project.b.Length != 0)
        {
            // Gives the icon size, 16 multiplied by the width and height from DpiHelper.a1(), used
            // for the heading icons and the indent of each constructor list.
            var hdpiSize = new System.Drawing.Size((int)(16.0f * DpiHelper.a1().Width), (int)(16.0f * DpiHelper.a1().Height));
            grpBaseClasses.Visible = true;
            selectedIndices = new int[project.b.Length];
            // Top-docked controls added later are laid out above earlier ones. The bases and
            // constructors are therefore walked backwards so the first one shows at the top, and
            // each heading panel is added after its constructor panel so it sits above it.
            for (int i = project.b.Length - 1; i >= 0; i--)
            {
                var bc = project.b[i];
                if (bc.b != null && bc.b.Length > 0)
                {
                    // Preselects the constructor with the fewest parameters. Because the loop runs
                    // backwards and the test is strict, ties go to the highest index: counts [1,
                    // 0, 0] check index 2 first, and index 1 does not replace it.
                    int bestBase = int.MaxValue;
                    var l = new Label() { Text = bc.c, Dock = DockStyle.Fill }; ;
                    var p = new Panel() { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(hdpiSize.Width * 2, 0, 0, 0), AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    for (int ctor = bc.b.Length - 1; ctor >= 0; ctor--)
                    {
                        // Doubles "&" so WinForms shows it literally instead of treating it as a
                        // mnemonic marker.
                        var x = new RadioOption() { Text = bc.b[ctor].a.Replace("&", "&&"), Dock = DockStyle.Top };
                        x.g(originalImages.Images[72]);
                        x.Height = l.Height;
                        // RouteHandler is subscribed before DoRecalc, so selectedIndices is
                        // updated before the combos are rebuilt. While this constructor runs,
                        // relatedTypeCombo is still null, so that rebuild returns early.
                        x.CheckedChanged += new RouteHandler(i, ctor, this).OnChecked;
                        x.CheckedChanged += DoRecalc;
                        p.Controls.Add(x);

                        int ntypes = bc.b[ctor].b.Length;
                        if (ntypes < bestBase)
                        {
                            x.Checked = true;
                            bestBase = ntypes;
                        }
                    }

                    bases++;

                    grpBaseClasses.Controls.Add(p);

                    p = new Panel() { Dock = DockStyle.Top, Padding = new Padding(), Height = hdpiSize.Height };
                    p.Controls.Add(l);
                    p.Controls.Add(new PictureBox() { Size = hdpiSize, Text = bc.c, Dock = DockStyle.Left, Image = originalImages.Images[0]});
                    grpBaseClasses.Controls.Add(p);
                }
            }
        }
        if (bases == 0)
            grpBaseClasses.Visible = false;

        newParameterNames = new TextBox[mProject.c.Length];
        relatedTypeCombo = new ComboBox[mProject.c.Length];
        okMarkPictures = new PictureBox[mProject.c.Length];

        for (int i = 0; i < mProject.c.Length; i++)
        {
            // The designer defines one row style, and each extra row copies its height.
            if (tableLayoutPanel1.RowStyles.Count <= i)
                tableLayoutPanel1.RowStyles.Add(new RowStyle(System.Windows.Forms.SizeType.Absolute, tableLayoutPanel1.RowStyles[0].Height));

            tableLayoutPanel1.Controls.Add(new PictureBox() { Image = originalImages.Images[138] }, 0, i);
            // parameterNames must have at least as many entries as mProject.c.
            tableLayoutPanel1.Controls.Add(newParameterNames[i] = new TextBox { Dock = DockStyle.Fill, Text = parameterNames[i] }, 1, i);
            tableLayoutPanel1.Controls.Add(okMarkPictures[i] = new PictureBox() { Image = CppLanguageService.Properties.Resources.green_right_long_16 }, 2, i);

            var combo = new ComboBox() { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
            // A combo change only revalidates; it does not rebuild the lists.
            combo.SelectedIndexChanged += DoRecalcSomeCombos;
            tableLayoutPanel1.Controls.Add(relatedTypeCombo[i] = combo, 3, i);
        }

        // Runs once all rows exist, filling each combo and selecting options by name match.
        PopulateRelatedTypeCombo();

        base.ResumeLayout();
        tableLayoutPanel1.Focus();
        // The size of the auto-sized form after layout becomes its minimum.
        this.MinimumSize = this.Size;
    }

    /// <summary>
    /// Rebuilds every row's combo in this order: one Assign entry per own field, one Pass entry per
    /// parameter of each base's selected constructor, then "(create new field)" and "(ignore)".
    /// Every combo receives the items in the same order, so an index j into items is also the combo
    /// index.
    /// </summary>
    void PopulateRelatedTypeCombo()
    {
        List<object> items = new List<object>();

        if (mProject.d != null)
            for (int i = 0; i < mProject.d.Length; i++)
                items.Add(new AssignOption(mProject.d[i], i));

        if (mProject.b != null)
            for (int i = 0; i < mProject.b.Length; i++)
            {
                // A base without constructors keeps 0 here and is skipped by the null check. An
                // index past the end of the constructor list is skipped too.
                int selBase = selectedIndices[i];
                if (selBase >= 0 && mProject.b[i].b != null)
                {
                    if (selBase >= mProject.b[i].b.Length)
                        continue;
                    var entry = mProject.b[i].b[selBase];
                    if (entry.b != null)
                        for (int j = 0; j < entry.b.Length; j++)
                            items.Add(new PassOption(mProject.b[i].c, entry.b[j], i, j));
                }
            }

        // Returns early when called from radio events inside the constructor, before the rows
        // exist.
        if (relatedTypeCombo == null)
            return;

        // Marks options already picked by name matching in this pass, so two rows are not
        // auto-matched to the same option. Selections kept by their text are not recorded here.
        bool[] isAssigned = new bool[items.Count];

        for (int i = 0; i < this.relatedTypeCombo.Length; i++)
        {
            // The selection is remembered by its display text because Items.Clear drops it and the
            // option objects are recreated.
            var sel = relatedTypeCombo[i].SelectedItem == null ? null : relatedTypeCombo[i].SelectedItem.ToString();
            bool ignored = sel == new IgnoreItem().ToString();
            bool selected = ignored;

            relatedTypeCombo[i].Items.Clear();
            foreach (var e in items)
            {
                relatedTypeCombo[i].Items.Add(e);
                // A row whose text matches a rebuilt option keeps it. A row left on "(create new
                // field)" finds no match here and goes through name matching again.
                if (e.ToString() == sel && !(e is CreateNewItem))
                {
                    relatedTypeCombo[i].SelectedIndex = relatedTypeCombo[i].Items.Count - 1;
                    selected = true;
                }
            }

            // Falls back to the first unassigned option whose name IdentifierUtil.NamesEqual
            // matches with the row's text. For example, row text "width" picks "Assign width" when
            // a field is named width.
            if (!selected)
            {
                for (int j = 0; j < items.Count; j++)
                {
                    ParameterSpec j_dvd;
                    if (items[j] is AssignOption)
                        j_dvd = (items[j] as AssignOption).option;
                    else if (items[j] is PassOption)
                        j_dvd = (items[j] as PassOption).option;
                    else
                        continue;
                    if (!isAssigned[j] && IdentifierUtil.NamesEqual(j_dvd.c, newParameterNames[i].Text))
                    {
                        relatedTypeCombo[i].SelectedIndex = j;
                        isAssigned[j] = true;
                        selected = true;
                        break;
                    }
                }
            }

            relatedTypeCombo[i].Items.Add(new CreateNewItem());

            // With no match at all, "(create new field)" is selected; it is the last item at this
            // point.
            if (!selected)
                relatedTypeCombo[i].SelectedIndex = relatedTypeCombo[i].Items.Count - 1;

            relatedTypeCombo[i].Items.Add(new IgnoreItem());

            // An ignored row stays ignored; it skipped matching because selected started as true.
            if (ignored)
                relatedTypeCombo[i].SelectedIndex = relatedTypeCombo[i].Items.Count - 1;
        }

        // This only refreshes the status icons; conflicts are left for OnAccept to report.
        try
        {
            TryBuildingOpFromUI(false);
        }
        catch
        {
        }
    }

    public ResultTypes.InitializerResult Result
    {
        get
        {
            return mOp;
        }
    }

    /// <summary>
    /// The field naming settings are saved before the result is built, so they persist even when
    /// building fails. On failure the exception is reported and DialogResult is reset to None so
    /// the dialog stays open; base.OnAccept runs only on success.
    /// </summary>
    protected override void OnAccept(Object sender, EventArgs e)
    {
        mSettings.LanguageService.Settings.Refactoring.FieldPrefix = txtFieldPrefix.Text;
        mSettings.LanguageService.Settings.Refactoring.FieldCase = (CppLanguageServiceSettings.IdentifierCase)cbFieldCase.SelectedIndex;
        mSettings.LanguageService.Settings.Refactoring.StripPrefixes = cbStripPrefix.Checked;
        mSettings.LanguageService.Settings.Save();

        try
        {
            mOp = TryBuildingOpFromUI(true);
        }
        catch (Exception ex)
        {
            ClangIntelliSenseService.ReportException(ex, false);
            this.DialogResult = DialogResult.None;
            return;
        }

        base.OnAccept(sender, e);
    }

    /// <summary>
    /// Formats a new field name with the prefix, first-letter case and strip option currently
    /// shown, not the saved ones.
    /// </summary>
    string FixupCase(string s)
    {
        return IdentifierUtil.FormatIdentifier(s, txtFieldPrefix.Text, (CppLanguageServiceSettings.IdentifierCase)cbFieldCase.SelectedIndex, cbStripPrefix.Checked);
    }

    /// <summary>
    /// Reads every row's combo into an InitializerResult, or returns null before the rows exist.
    /// relevant maps each target to the first row that chose it; the key is (groupIndex,
    /// argumentIndex), with -1 as the group for own fields. Rows on create-new or ignore take no
    /// target and never conflict.
    /// </summary>
    ResultTypes.InitializerResult TryBuildingOpFromUI(bool alwaysThrow)
    {
        if (relatedTypeCombo == null)
            return null;

        var relevant = new Dictionary<ParameterKey, int>();
        Exception exc = null;

        // Result field b keeps the names as typed; only new-field names pass through FixupCase.
        var newVars = Array.ConvertAll(newParameterNames, e => e.Text);

        List<ResultTypes.InitializerResult.ArgumentRoute> reroute = new List<ResultTypes.InitializerResult.ArgumentRoute>();
        List<KeyValuePair<int, ResultTypes.InitializerResult.ArgumentRoute>> ownFields = new List<KeyValuePair<int, ResultTypes.InitializerResult.ArgumentRoute>>();

        for (int i = 0; i < relatedTypeCombo.Length; i++)
        {
            var el = relatedTypeCombo[i].SelectedItem;
            ParameterKey tfo;

            if (el is AssignOption)
            {
                tfo = new ParameterKey() { groupIndex = -1, argumentIndex = (el as AssignOption).index };
                ownFields.Add(new KeyValuePair<int, ResultTypes.InitializerResult.ArgumentRoute>((el as AssignOption).index, new ResultTypes.InitializerResult.ArgumentRoute() { b = (el as AssignOption).name, a = i }));
            }
            else if (el is PassOption)
                tfo = new ParameterKey() { groupIndex = (el as PassOption).groupIndex, argumentIndex = (el as PassOption).argIndex };
            else if (el is CreateNewItem)
            {
                reroute.Add(new ResultTypes.InitializerResult.ArgumentRoute() { b = FixupCase(newVars[i]), a = i });
                continue;
            }
            else
                continue;

            {
                int iOfRelevant;
                // When a second row picks the same target, both rows get warning icons. The
                // exception is thrown only after all rows are checked, so every icon is updated,
                // and it names the last conflicting pair.
                if (relevant.TryGetValue(tfo, out iOfRelevant))
                {
                    okMarkPictures[iOfRelevant].Image = CppLanguageService.Properties.Resources.warn16;
                    okMarkPictures[i].Image = CppLanguageService.Properties.Resources.warn16;

                    exc = new Exception(string.Format("{0} and {1} cannot be both mapped to {2}", newParameterNames[iOfRelevant].Text, newParameterNames[i].Text, el.ToString()));
                }
                else
                {
                    relevant[tfo] = i;
                    okMarkPictures[i].Image = CppLanguageService.Properties.Resources.green_right_long_16;
                }
            }
        }

        if (exc != null)
            throw exc;

        // Sorted by field index, so f follows the order of the own fields rather than the order of
        // the rows.
        ownFields.Sort((a, b) => a.Key.CompareTo(b.Key));

        List<ResultTypes.InitializerResult.GroupRoute> bases = new List<ResultTypes.InitializerResult.GroupRoute>();
        if (mProject.b != null)
            for (int i = 0; i < mProject.b.Length; i++)
            {
                int si = selectedIndices[i];
                if (si >= 0 && mProject.b[i].b != null && si < mProject.b[i].b.Length)
                {
                    var ctor = mProject.b[i].b[si];
                    // A constructor with no parameter list gets an empty one, which is stored back
                    // in the spec.
                    if (ctor.b == null)
                        ctor.b = new ParameterSpec[0];

                    // One GroupRoute is built per base with a valid selected constructor. For each
                    // constructor parameter, the route's a is the row passing to it, or -1 if none
                    // does. For example, a selected constructor (a, h) with row 1 on "Pass to
                    // Base.h" gives [{a, -1}, {h, 1}].
                    var baseInit = new ResultTypes.InitializerResult.GroupRoute() { a = mProject.b[i].c, b = new ResultTypes.InitializerResult.ArgumentRoute[ctor.b.Length] };
                    for (int p = 0; p < ctor.b.Length; p++)
                    {
                        ParameterKey tfo = new ParameterKey() { groupIndex = i, argumentIndex = p };

                        int newIdx;
                        if (!relevant.TryGetValue(tfo, out newIdx))
                            newIdx = -1;

                        baseInit.b[p] = new ResultTypes.InitializerResult.ArgumentRoute() { b = ctor.b[p].c, a = newIdx };
                    }

                    bases.Add(baseInit);
                }
            }

        return new ResultTypes.InitializerResult()
        {
            b = newVars,
            f = Array.ConvertAll(ownFields.ToArray(), e => e.Value),
            gd = reroute.ToArray(),
            e = bases.ToArray()
        };
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the designer layout. The SetChildIndex calls leave groupBox2 first in the collection,
    /// so with Top docking the base-class group shows at the top, then the argument table, then the
    /// naming options.
    /// </summary>
    private void InitializeComponent()
    {
        this.grpBaseClasses = new System.Windows.Forms.GroupBox();
        this.groupBox1 = new System.Windows.Forms.GroupBox();
        this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
        this.groupBox2 = new System.Windows.Forms.GroupBox();
        this.cbStripPrefix = new System.Windows.Forms.CheckBox();
        this.cbFieldCase = new System.Windows.Forms.ComboBox();
        this.txtFieldPrefix = new System.Windows.Forms.TextBox();
        this.label2 = new System.Windows.Forms.Label();
        this.label1 = new System.Windows.Forms.Label();
        this.groupBox1.SuspendLayout();
        this.groupBox2.SuspendLayout();
        this.SuspendLayout();
        // 
        // grpBaseClasses
        // 
        this.grpBaseClasses.AutoSize = true;
        this.grpBaseClasses.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.grpBaseClasses.Dock = System.Windows.Forms.DockStyle.Top;
        this.grpBaseClasses.Location = new System.Drawing.Point(0, 0);
        this.grpBaseClasses.Name = "grpBaseClasses";
        this.grpBaseClasses.Padding = new System.Windows.Forms.Padding(15, 3, 3, 3);
        this.grpBaseClasses.Size = new System.Drawing.Size(560, 5);
        this.grpBaseClasses.TabIndex = 101;
        this.grpBaseClasses.TabStop = false;
        this.grpBaseClasses.Text = "Inherited constructors";
        // 
        // groupBox1
        // 
        this.groupBox1.AutoSize = true;
        this.groupBox1.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.groupBox1.Controls.Add(this.tableLayoutPanel1);
        this.groupBox1.Dock = System.Windows.Forms.DockStyle.Top;
        this.groupBox1.Location = new System.Drawing.Point(0, 5);
        this.groupBox1.Name = "groupBox1";
        this.groupBox1.Padding = new System.Windows.Forms.Padding(15, 3, 3, 10);
        this.groupBox1.Size = new System.Drawing.Size(560, 57);
        this.groupBox1.TabIndex = 102;
        this.groupBox1.TabStop = false;
        this.groupBox1.Text = "Rename and route arguments";
        // 
        // tableLayoutPanel1
        // 
        this.tableLayoutPanel1.AutoSize = true;
        this.tableLayoutPanel1.ColumnCount = 4;
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 22F));
        this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
        this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
        this.tableLayoutPanel1.Font = new System.Drawing.Font("Courier New", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
        this.tableLayoutPanel1.Location = new System.Drawing.Point(15, 16);
        this.tableLayoutPanel1.Name = "tableLayoutPanel1";
        this.tableLayoutPanel1.Padding = new System.Windows.Forms.Padding(0, 0, 0, 5);
        this.tableLayoutPanel1.RowCount = 1;
        this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
        this.tableLayoutPanel1.Size = new System.Drawing.Size(542, 31);
        this.tableLayoutPanel1.TabIndex = 0;
        // 
        // groupBox2
        // 
        this.groupBox2.Controls.Add(this.cbStripPrefix);
        this.groupBox2.Controls.Add(this.cbFieldCase);
        this.groupBox2.Controls.Add(this.txtFieldPrefix);
        this.groupBox2.Controls.Add(this.label2);
        this.groupBox2.Controls.Add(this.label1);
        this.groupBox2.Dock = System.Windows.Forms.DockStyle.Top;
        this.groupBox2.Location = new System.Drawing.Point(0, 62);
        this.groupBox2.Name = "groupBox2";
        this.groupBox2.Size = new System.Drawing.Size(560, 72);
        this.groupBox2.TabIndex = 103;
        this.groupBox2.TabStop = false;
        this.groupBox2.Text = "New field syntax";
        // 
        // cbStripPrefix
        // 
        this.cbStripPrefix.AutoSize = true;
        this.cbStripPrefix.Location = new System.Drawing.Point(15, 46);
        this.cbStripPrefix.Name = "cbStripPrefix";
        this.cbStripPrefix.Size = new System.Drawing.Size(281, 17);
        this.cbStripPrefix.TabIndex = 105;
        this.cbStripPrefix.Text = "Remove _ and other prefixes before adding new prefix";
        this.cbStripPrefix.UseVisualStyleBackColor = true;
        // 
        // cbFieldCase
        // 
        this.cbFieldCase.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.cbFieldCase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.cbFieldCase.FormattingEnabled = true;
        this.cbFieldCase.Items.AddRange(new object[] {
        "Do not change",
        "Convert to uppercase",
        "Convert to lowercase"});
        this.cbFieldCase.Location = new System.Drawing.Point(425, 20);
        this.cbFieldCase.Name = "cbFirstLetter";
        this.cbFieldCase.Size = new System.Drawing.Size(129, 21);
        this.cbFieldCase.TabIndex = 104;
        // 
        // txtFieldPrefix
        // 
        this.txtFieldPrefix.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        this.txtFieldPrefix.Location = new System.Drawing.Point(78, 20);
        this.txtFieldPrefix.Name = "txtPrefix";
        this.txtFieldPrefix.Size = new System.Drawing.Size(280, 20);
        this.txtFieldPrefix.TabIndex = 1;
        // 
        // label2
        // 
        this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(364, 23);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(55, 13);
        this.label2.TabIndex = 0;
        this.label2.Text = "First letter:";
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(12, 23);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(60, 13);
        this.label1.TabIndex = 0;
        this.label1.Text = "Field prefix:";
        // 
        // BuildInitializerListForm
        // 
        this.AutoSize = true;
        this.ClientSize = new System.Drawing.Size(560, 188);
        this.Controls.Add(this.groupBox2);
        this.Controls.Add(this.groupBox1);
        this.Controls.Add(this.grpBaseClasses);
        this.Name = "BuildInitializerListForm";
        this.Text = "Build initializer list";
        this.Controls.SetChildIndex(this.grpBaseClasses, 0);
        this.Controls.SetChildIndex(this.groupBox1, 0);
        this.Controls.SetChildIndex(this.groupBox2, 0);
        this.groupBox1.ResumeLayout(false);
        this.groupBox1.PerformLayout();
        this.groupBox2.ResumeLayout(false);
        this.groupBox2.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    /// <summary>
    /// A radio change can change which Pass options exist, so the combos are rebuilt.
    /// </summary>
    void DoRecalc(object sender, EventArgs e)
    {
        PopulateRelatedTypeCombo();
    }

    /// <summary>
    /// Only refreshes the status icons; conflicts are ignored until OnAccept.
    /// </summary>
    void DoRecalcSomeCombos(object sender, EventArgs e)
    {
        try
        {
            TryBuildingOpFromUI(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Binds one radio option to its base and constructor indices and records that constructor in
    /// selectedIndices when the option becomes checked. Any exception, such as one from a sender
    /// that is not a RadioButton, is swallowed.
    /// </summary>
    class RouteHandler
    {
        private int mGroup;
        private int mCtor;
        private BuildInitializerListForm mForm;

        public RouteHandler(int group, int ctor, BuildInitializerListForm form)
        {
            mGroup = group;
            mCtor = ctor;
            mForm = form;
        }

        internal void OnChecked(object sender, EventArgs e)
        {
            try { if ((sender as RadioButton).Checked) mForm.selectedIndices[mGroup] = mCtor; } catch { }
        }
    }

    /// <summary>
    /// Combo option that assigns a parameter to the own field at position index in mProject.d.
    /// PopulateRelatedTypeCombo matches its ToString text to keep a selection.
    /// </summary>
    class AssignOption
    {
        public readonly ParameterSpec option;
        public readonly int index;
        public string name
        {
            get
            {
                return option.c;
            }
        }
        public AssignOption(ParameterSpec ctorfield, int idx)
        {
            option = ctorfield;
            index = idx;
        }

        public override string ToString()
        {
            return "Assign " + option.c;
        }
    }

    /// <summary>
    /// Combo option that passes a parameter to argument argIndex of the selected constructor of
    /// base groupIndex.
    /// </summary>
    class PassOption
    {
        public readonly ParameterSpec option;
        string mBase;
        public readonly string name;
        public readonly int groupIndex;
        public readonly int argIndex;
        public PassOption(string type, ParameterSpec arg, int baseIdx, int fieldIdx)
        {
            mBase = type;
            name = arg.c;
            option = arg;
            groupIndex = baseIdx;
            argIndex = fieldIdx;
        }
        public override string ToString()
        {
            return "Pass to " + mBase + "." + name;
        }
    }
    class CreateNewItem
    {
        public override string ToString()
        {
            return "(create new field)";
        }
    }
    class IgnoreItem
    {
        public override string ToString()
        {
            return "(ignore)";
        }
    }

    /// <summary>
    /// Dictionary key for a mapping target; the struct's default field-wise equality makes equal
    /// index pairs collide. A groupIndex of -1 means own fields.
    /// </summary>
    struct ParameterKey
    {
        public int groupIndex;
        public int argumentIndex;
    }
}
