/*
 * Implements a list editor control: a text box holds the items joined by a configurable separator,
 * and a button opens a dialog chosen by the list mode. The raw text is cached in a field that the
 * TextChanged handler keeps in step with the text box, and it is split and rejoined each time a
 * dialog opens or closes. Mode and Separator drive the tooltip. BaseDirectory, RemoteHost and the
 * scope built by SetScope are passed on to the directory and file dialogs, and a BeforeEdit
 * subscriber can supply the result itself and skip the dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZalmeZa.Commands;

public class ListEditor : ControlBase
{
    protected ListMode mode;
    /// <summary>
    /// Cached copy of the joined text that the dialogs split. OnTextChanged refreshes it from the
    /// text box on every edit.
    /// </summary>
    private string text;
    protected string separator;
    private RemoteHostSettings remoteHost;
    private string projectDir;
    /// <summary>
    /// Scope string built by SetScope. It is used as the directory dialog's Prefix and the file
    /// dialog's FullName.
    /// </summary>
    private string fn;

    private IContainer components;
    private TextBox textBox;
    private Button bEdit;
    private ToolTip toolTip;

    protected override System.Windows.Forms.Control EditorControl { get => textBox; }

    public ListMode Mode
    {
        get => mode;
        set
        {
            mode = value;
            UpdateToolTip();
        }
    }

    public override string Value
    {
        get => textBox.Text;
        set
        {
            // Assigning textBox.Text raises OnTextChanged, which sets text again and fires
            // ValueChanged. Text of 5000 characters or more disables the box, matching its
            // MaxLength of 5000.
            text = value;
            if (text != null)
                textBox.Enabled = text.Length < 5000;
            textBox.Text = text;
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false)]
    public string[] Items
    {
        get
        {
            return SplitItems(text);
        }
        set
        {
            text = JoinItems(value);
            textBox.Text = text;
        }
    }

    public string Separator
    {
        get => separator;
        set
        {
            separator = value;
            UpdateToolTip();
        }
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), DefaultValue(null)]
    public RemoteHostSettings RemoteHost { get => remoteHost; set => remoteHost = value; }

    [DefaultValue(null)]
    public string BaseDirectory { get => projectDir; set => projectDir = value; }

    public ListEditor()
    {
        InitializeComponent();
    }

    public event EventHandler ValueChanged;

    /// <summary>
    /// Always reports this control as the sender and null event args, whatever the text box passed
    /// in.
    /// </summary>
    void FireValueChanged(object sender, EventArgs e) { if (ValueChanged != null) ValueChanged(this, null); }

    /// <summary>
    /// Hides the inherited Control.Validating event. It is handed to the line and directory
    /// dialogs, not raised here.
    /// </summary>
    public new event ValidatingHandler Validating;

    public event EntryChangingHandler EntryChanging;

    protected void UpdateToolTip()
    {
        // Clears the tooltip first, so modes without a case are left with an empty tooltip.
        toolTip.SetToolTip(textBox, "");
        switch (mode)
        {
            case ListMode.Filters:
                toolTip.SetToolTip(textBox, string.Format("Separate the entries with '{0}'. A '-' in front of the entry indicates an exclusion. The order of the inclusions and exclusions matters.", separator));
                break;
            case ListMode.Lines:
            case ListMode.Variables:
            case ListMode.Directories:
            case ListMode.Files:
            case ListMode.RecursiveDirectories:
                toolTip.SetToolTip(textBox, string.Format("Separate the entries with '{0}'.", separator));
                break;
            default:
                break;
        }
    }

    protected string JoinItems(string[] items)
    {
        if (items == null)
            return "";
        return string.Join(separator, items);
    }

    protected string[] SplitItems(string s)
    {
        if (s == null)
            return new string[0];
        // Empty entries are dropped. With separator ";", "a;;b;" gives ["a","b"], so joining again
        // yields "a;b".
        return s.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
    }

    public event BeforeEditHandler BeforeEdit;

    public void OpenEditor()
    {
        OnEditClick(null, null);
    }

    private void OnEditClick(object sender, EventArgs e)
    {
        if (BeforeEdit != null)
        {
            bool h = false;
            // Handlers receive the items by ref. If they set handled, their possibly replaced
            // array becomes the result and no dialog opens.
            string[] lines = SplitItems(text);
            BeforeEdit(ref lines, ref h);

            if (h)
            {
                Text = JoinItems(lines);
                return;
            }
        }

        if (mode == ListMode.Lines)
        {
            StringListDialog form = new StringListDialog(Validating, EntryChanging);
            form.Text = "Edit List";
            form.Lines = SplitItems(text);

            // Only OK writes the edited items back. Any other result discards them, and the form
            // is disposed either way.
            if (form.ShowDialogTracked() == DialogResult.OK)
                Text = JoinItems(form.Lines);
            form.Dispose();
        }
        else if (mode == ListMode.Variables)
        {
            VariableListEditForm form = new VariableListEditForm();
            form.Text = "Edit Variable List";
            form.Items = SplitItems(text);

            if (form.ShowDialogTracked() == DialogResult.OK)
                Text = JoinItems(form.Items);
            form.Dispose();
        }
        else if (mode == ListMode.Directories || mode == ListMode.RecursiveDirectories)
        {
            // Passes whether subdirectories are included, plus the scope, base directory and
            // remote host for browsing.
            DirectoryListEditForm form = new DirectoryListEditForm(Validating, EntryChanging, mode == ListMode.RecursiveDirectories) { Prefix = fn };
            form.Text = "Edit Directory List";
            form.Items = SplitItems(text);
            form.ListName = projectDir;
            form.HostSettings = remoteHost;
            if (form.ShowDialogTracked() == DialogResult.OK)
                Text = JoinItems(form.Items);
            form.Dispose();
        }
        else if (mode == ListMode.Filters)
        {
            ListDialog form = new ListDialog();
            form.Text = "Edit List";
            form.Exclusion = SplitItems(text);
            if (form.ShowDialogTracked() == DialogResult.OK)
                Text = JoinItems(form.Exclusion);
            form.Dispose();
        }
        else if (mode == ListMode.Files)
        {
            FileListDialog form = new FileListDialog() { FullName = fn };
            form.Text = "Edit File List";
            form.Lines = SplitItems(text);

            if (form.ShowDialogTracked() == DialogResult.OK)
                Text = JoinItems(form.Lines);
            form.Dispose();
        }
    }

    private void OnTextChanged(object sender, EventArgs e)
    {
        text = textBox.Text;
        FireValueChanged(sender, e);
    }

    public string EditorName
    {
        get => Name;
        set
        {
            // The text box name follows the editor name, so "Inc" gives "Inc_tbText".
            textBox.Name = value + "_tbText";
            Name = value;
        }
    }

    public void SetScope(string fp)
    {
        // Uses the EditorName current at the time of the call, so a later rename does not update
        // the scope. For example, "proj" with name "Inc" gives "proj:Inc".
        fn = fp + ":" + EditorName;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new ComponentResourceManager(typeof(ListEditor));
        textBox = new TextBox();
        bEdit = new Button();
        toolTip = new ToolTip(components);
        SuspendLayout();

        textBox.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        textBox.Location = new Point(0, 1);
        textBox.MaxLength = 5000;
        textBox.Name = "tbText";
        textBox.Size = new Size(271, 20);
        textBox.TabIndex = 1;
        textBox.TextChanged += new EventHandler(OnTextChanged);

        bEdit.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
        bEdit.Image = (Image)resources.GetObject("bEdit.Image");
        bEdit.Location = new Point(277, 0);
        bEdit.Name = "bEdit";
        bEdit.Size = new Size(23, 23);
        bEdit.TabIndex = 2;
        toolTip.SetToolTip(bEdit, "Edit list");
        bEdit.UseVisualStyleBackColor = true;
        bEdit.Click += new EventHandler(OnEditClick);

        Controls.Add(bEdit);
        Controls.Add(textBox);
        MinimumSize = new Size(150, 20);
        EditorName = "ListEditor";
        Size = new Size(300, 23);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Setting handled to true skips the built-in dialog and uses the lines left in the array.
    /// </summary>
    public delegate void BeforeEditHandler(ref string[] lines, ref bool handled);
    public delegate void EntryChangingHandler(object sender, ref string entry);
    public delegate void ValidatingHandler(object sender, ref string value, EditArgs args);

    /// <summary>
    /// The values are fixed explicitly, so stored numbers keep their meaning if members are
    /// reordered.
    /// </summary>
    public enum ListMode
    {
        Lines = 0,
        Variables = 1,
        Directories = 2,
        Filters = 3,
        Files = 4,
        RecursiveDirectories = 5,
    }
}
