/*
 * Builds a collapsible panel for one PropertyGroup, with one row per property entry: a caption
 * label, a type-specific editor and, optionally, a delete button. BindGroup lays out all rows,
 * AddProperty appends one, and rows are removed through their button or RemoveRowByKey. Each
 * editor's Tag holds a RowTag that links its label and button, so LayoutRows, AlignColumns,
 * ApplyFilter and deletion move, hide or remove a row as a unit. Editors are registered in a
 * caller-supplied dictionary under group UniqueID plus property UniqueID. Value changes,
 * additions, removals and group deletion are reported through events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using BSPEngine;
using System.Resources;

public class PropertyGroupControl : Dravidor.GUI.DpiAwareControl
{
    protected bool DeleteButtonVisible = false;
    /// <summary>
    /// Only rows built after this is set get a delete button; the setter does not touch existing
    /// rows.
    /// </summary>
    protected bool RowButtonsVisible = false;

    /// <summary>
    /// Height of the group box after the last layout; expanding the group restores the control's
    /// height from it.
    /// </summary>
    protected int ExpandedHeight;
    /// <summary>
    /// The dictionary last passed to BindGroup, kept so that RemoveRowByKey and DeletePropertyEntry
    /// can find and unregister editors.
    /// </summary>
    protected Dictionary<string, Control> ControlsByKey;
    /// <summary>
    /// Serves both as the vertical gap between rows and as the horizontal gap between the caption
    /// column and the editor column.
    /// </summary>
    protected static int RowSpacing = 9;

    private System.ComponentModel.IContainer components;
    private Label lblPropertyGroupName;
    private GroupBox gbProperties;
    private ToolTip toolTip1;
    private ImageList imglExpander;
    private Label lblExpanderIcon;
    private Panel pnlHeader;
    protected Button deleteGroupButton;

    public PropertyGroupControl()
    {
        InitializeComponent();
    }

    [System.ComponentModel.DefaultValue(false)]
    public bool ShowDeleteButton { get { return DeleteButtonVisible; } set { DeleteButtonVisible = value; this.deleteGroupButton.Visible = DeleteButtonVisible; } }
    [System.ComponentModel.DefaultValue(false)]
    public bool RowButtonsEnabled { get { return RowButtonsVisible; } set { RowButtonsVisible = value; } }

    public override string Text { get { return  lblPropertyGroupName.Text; } set { lblPropertyGroupName.Text = value; } }

    /// <summary>
    /// Replaces all rows with one row per property of the group. A null dictionary keeps the
    /// previously stored one, and a null group leaves the box empty with Tag unchanged.
    /// </summary>
    public void BindGroup(PropertyGroup group, Dictionary<string, Control> controls)
    {
        gbProperties.Controls.Clear();
        if (controls != null)
            ControlsByKey = controls;
        if(group == null)
            return;
        Tag = group;

        // A group without a name gets no header, and so no expander and no delete-group button.
        if (string.IsNullOrEmpty(group.Name))
            pnlHeader.Visible = false;
        else
        {
            pnlHeader.Visible = true;
            lblPropertyGroupName.Text = group.Name;
        }

        var groupIDPrefix = group.UniqueID;

        // Example: with a widest caption of 80px and a group box 300px wide with padding 3/3,
        // editors start at X = 3+80+9 = 92 and are 300-3-3-9-80 = 205px wide, or 187px with row
        // buttons.
        int longestNameWidth = MeasureLabelWidth(group);
        int controlWidth = ComputeEditorWidth(longestNameWidth);

        Point controlLocation = new Point(gbProperties.Padding.Left, gbProperties.Padding.Top);

        int tabIndex = 0;
        // Counter used to build control names; it advances for the editor, the button and the
        // label, so each control gets its own number.
        int nameControl = 1;

        Control control = null;
        int verticalShift = 3;
        foreach (var property in group.Properties)
        {
            // X is reset to the editor column on each pass because placing the caption moves it to
            // the left edge.
            controlLocation.X = gbProperties.Padding.Left + longestNameWidth + RowSpacing;

            tabIndex++;
            control = CreateEditor(property, nameControl,
                                        controlLocation, controlWidth, tabIndex,
                                        out verticalShift);
            if (control != null)
            {
                gbProperties.Controls.Add(control);
                // A key that already exists is not overwritten, so the first editor registered
                // under a key stays in the dictionary.
                if (controls != null && !controls.ContainsKey(groupIDPrefix + property.UniqueID))
                    controls.Add(groupIDPrefix != null ? groupIDPrefix + property.UniqueID : property.UniqueID, control);
                nameControl++;
                Button btnDel = null;

                if (RowButtonsVisible)
                {
                    nameControl++;
                    tabIndex++;
                    btnDel = CreateDeleteButton(control,
                        "btn" + nameControl.ToString(),
                        new Point(controlLocation.X + controlWidth + 2,
                            controlLocation.Y + 2 - ((control is BooleanEditor) ? 3 : 0)),
                        tabIndex);
                    gbProperties.Controls.Add(btnDel);
                    btnDel.BringToFront();
                }
                controlLocation.X = gbProperties.Padding.Left;
                // The caption is pushed down by the editor's verticalShift so its text lines up
                // with the editor. The shift is undone before Y advances by the editor's height
                // plus RowSpacing.
                controlLocation.Y += verticalShift;
                Label descriptionLabel = CreateCaptionLabel(property,
                                                "lbl" + nameControl.ToString(),
                                                controlLocation);
                // Layout, filtering and deletion all reach the row's label and button only through
                // this tag.
                control.Tag = new RowTag(descriptionLabel, btnDel);
                gbProperties.Controls.Add(descriptionLabel);

                controlLocation.Y -= verticalShift;
                controlLocation.Y += control.Height + RowSpacing;
                nameControl++;
            }
        }

        // The control's height follows from the bottom of the last row, the group box's offset and
        // the paddings. ExpandedHeight is read after Height is set, so it reflects the docked
        // box's new size.
        int posY = controlLocation.Y + (gbProperties.Location.Y - RowSpacing);
        var height = posY + gbProperties.Padding.Bottom;
        Height = height + Padding.Bottom;
        ExpandedHeight = gbProperties.Height;
        // The handler toggles the state; from the expanded state that the designer sets, this
        // collapses the group.
        if (group.CollapsedByDefault)
            eventClickExpand(null, null);
    }

    /// <summary>
    /// Appends the entry to the bound group and places a new row below the existing rows, starting
    /// just under the group box's current inner bottom. Nothing happens if the entry is null or no
    /// group is bound.
    /// </summary>
    public void AddProperty(BSPEngine.PropertyEntry entry, string value, Dictionary<string, Control> controls)
    {
        if (entry == null)
            return;

        if (!(Tag is PropertyGroup))
            return;

        (Tag as PropertyGroup).Properties.Add(entry);

        var groupIDPrefix = (Tag as PropertyGroup).UniqueID;

        int longestNameWidth = MeasureLabelWidth(Tag as PropertyGroup);
        int controlWidth = ComputeEditorWidth(longestNameWidth);

        Point controlLocation = new Point(gbProperties.Padding.Left + longestNameWidth + RowSpacing, gbProperties.Height - gbProperties.Padding.Bottom + RowSpacing);

        // Estimates the row count from the number of child controls (three per row with buttons,
        // two without) and uses it as the tab index; the control count plus one serves for unique
        // names.
        int nameControl = (RowButtonsVisible ? gbProperties.Controls.Count / 3 : gbProperties.Controls.Count / 2) + 1;
        var numberForControlsName = gbProperties.Controls.Count + 1;

        int verticalShift = 3;
        Control control = CreateEditor(entry, numberForControlsName,
                                    controlLocation, controlWidth, nameControl,
                                    out verticalShift);

        if(control == null)
            return;

        // The initial value is applied before the PropertyAdded event, which therefore reports the
        // selected value.
        if(value != null)
            (control as IPropertyEditor).TrySelectValue(value);

        gbProperties.Controls.Add(control);

        if (controls != null && !controls.ContainsKey(groupIDPrefix + entry.UniqueID))
            controls.Add(groupIDPrefix != null ? groupIDPrefix + entry.UniqueID : entry.UniqueID, control);

        numberForControlsName++;

        Button btnDel = null;

        if (RowButtonsVisible)
        {
            numberForControlsName++;
            nameControl++;
            btnDel = CreateDeleteButton(control,
                "btn" + numberForControlsName.ToString(),
                new Point(controlLocation.X + controlWidth + 2,
                    controlLocation.Y + 2 - ((control is BooleanEditor) ? 3 : 0)),
                nameControl);
            gbProperties.Controls.Add(btnDel);
            btnDel.BringToFront();
        }
        controlLocation.X = gbProperties.Padding.Left;
        controlLocation.Y += verticalShift;
        Label descriptionLabel = CreateCaptionLabel(entry,
                                        "lbl" + numberForControlsName.ToString(),
                                        controlLocation);
        control.Tag = new RowTag(descriptionLabel, btnDel);
        gbProperties.Controls.Add(descriptionLabel);

        controlLocation.Y -= verticalShift;
        controlLocation.Y += control.Height + RowSpacing;
        numberForControlsName++;

        int posY = controlLocation.Y + (gbProperties.Location.Y - RowSpacing);
        var height = posY + gbProperties.Padding.Bottom;
        Height = height + Padding.Bottom;
        ExpandedHeight = gbProperties.Height;

        // The new caption may be wider than all earlier ones, which moves the editor column for
        // every row.
        AlignColumns();
        OnPropertyAdded(this, entry, (control as IPropertyEditor).GetValue());
    }

    /// <summary>
    /// The key must be group UniqueID plus property UniqueID as registered by BindGroup. An unknown
    /// key yields a null control, which DeletePropertyEntry ignores.
    /// </summary>
    public void RemoveRowByKey(string gnuPrefix)
    {
        Control control;
        ControlsByKey.TryGetValue(gnuPrefix, out control);
        DeletePropertyEntry(control);
    }

    /// <summary>
    /// Measures every property name in the default system font and returns the widest width,
    /// rounded up to whole pixels, or 0 for a group with no properties. Accessing Handle creates
    /// the window handle if it does not yet exist.
    /// </summary>
    protected int MeasureLabelWidth(PropertyGroup group)
    {
        int minimumWidth = 0;
        using (var graphics = Graphics.FromHwnd(Handle))
        foreach (var property in group.Properties)
        {
            var name = property.Name;

            var size = graphics.MeasureString(name, SystemFonts.DefaultFont);
            var width = (int)Math.Ceiling(size.Width);

            if (width > minimumWidth)
                minimumWidth = width;
        }
        return minimumWidth;
    }

    protected int ComputeEditorWidth(int widthOfPropertyEntryName)
    {
        var controlWidth = gbProperties.Size.Width - gbProperties.Padding.Left - gbProperties.Padding.Right - RowSpacing - widthOfPropertyEntryName;
        if (RowButtonsVisible)
            controlWidth -= 18;/*Size of delete icon*/
        return controlWidth;
    }

    /// <summary>
    /// Restacks only the rows whose IsMatch is set, in child-control order, so rows hidden by the
    /// filter leave no gaps. The caption offset depends on the editor type. The height is
    /// recomputed the same way BindGroup does it.
    /// </summary>
    protected void LayoutRows()
    {
        Padding padding = gbProperties.Padding;
        int posY = padding.Top;
        foreach (Control control in gbProperties.Controls)
        {
            RowTag row;
            if ((row = control.Tag as RowTag) != null)
            {
                if (row.IsMatch)
                {
                    int doVerticalShift = 3;
                    if (control is ComboBox)
                        doVerticalShift = 1;
                    else if (control is NumericUpDown)
                        doVerticalShift = 2;
                    row.RowLabel.Top = posY + doVerticalShift;
                    control.Top = posY;
                    if (row.RowButton != null)
                        row.RowButton.Top = posY + 2 - ((control is BooleanEditor) ? 3 : 0);
                    posY += control.Height + RowSpacing;
                }
            }
        }
        int posY1 = posY + (gbProperties.Location.Y - 9);
        padding = gbProperties.Padding;
        int height = posY1 + padding.Bottom;
        padding = Padding;
        Height = height + padding.Bottom;
        ExpandedHeight = gbProperties.Height;
    }

    /// <summary>
    /// Recomputes the caption column from all properties, hidden ones included, and moves every row
    /// horizontally; vertical positions are left as they are.
    /// </summary>
    protected void AlignColumns()
    {
        var group = Tag as PropertyGroup;
        if (group == null)
            return;

        int longestNameWidth = MeasureLabelWidth(group);
        int controlWidth = ComputeEditorWidth(longestNameWidth);

        foreach (Control control in gbProperties.Controls)
        {
            var row = control.Tag as RowTag;
            if (row != null)
            {
                control.Left = gbProperties.Padding.Left + longestNameWidth + RowSpacing;
                control.Width = controlWidth;
                row.RowLabel.Left = gbProperties.Padding.Left;
                if(row.RowButton != null)
                    row.RowButton.Left = gbProperties.Padding.Left + longestNameWidth + RowSpacing + controlWidth + 2;
            }
        }
    }

    private void eventClickExpand(object sender, EventArgs e)
    {
        // Image index 0 marks the expanded state, so a click while it shows any other image
        // expands the group.
        bool expand = lblExpanderIcon.ImageIndex != 0;
        gbProperties.Visible = expand;
        if (expand)
        {
            Height = gbProperties.Top + ExpandedHeight + 3;
            lblExpanderIcon.ImageIndex = 0;
        }
        else
        {
            // When collapsed, the control's height just covers the header label plus 3px.
            Height = lblPropertyGroupName.Top + lblPropertyGroupName.Height + 3;
            lblExpanderIcon.ImageIndex = 1;
        }
    }

    protected Button CreateDeleteButton(Control control, string name, Point location, int tabIndex)
    {
        var deleteButton = new Button();
        deleteButton.Name = name;
        deleteButton.Location = location;
        deleteButton.TabIndex = tabIndex;
        deleteButton.Size = new Size(16, 16);
        deleteButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The Tag points to the editor the button removes; eventDeleteRow reads it back from
        // there.
        deleteButton.Tag = control;
        deleteButton.Image = deleteGroupButton.Image;
        toolTip1.SetToolTip(deleteButton, "Delete row");
        deleteButton.Click += eventDeleteRow;

        return deleteButton;
    }

    protected Label CreateCaptionLabel(PropertyEntry entry, string name, Point location)
    {
        var descriptionLabel = new Label();
        descriptionLabel.Name = name;
        descriptionLabel.Location = location;
        descriptionLabel.TabIndex = 0;
        descriptionLabel.AutoSize = true;
        descriptionLabel.Text = entry.Name;

        toolTip1.SetToolTip(descriptionLabel, entry.Description);

        return descriptionLabel;
    }

    /// <summary>
    /// Chooses the editor class from the entry's subtype and wires it to
    /// PropertyControl_ValueChanged. verticalShift is how far the caption sits below the editor's
    /// top. For any other subtype it returns null with a shift of 0, and callers then create no
    /// row.
    /// </summary>
    protected Control CreateEditor(PropertyEntry entry, int nameControl, Point location, int width, int tabIndex, out int verticalShift)
    {
        Control control = null;
        string name = null;

        if (entry is PropertyEntry.String)
        {
            verticalShift = 3;
            name = "txt" + nameControl.ToString();
            control = new StringEditor(entry as PropertyEntry.String, PropertyControl_ValueChanged);
        }
        else if (entry is PropertyEntry.Boolean)
        {
            verticalShift = 1;
            name = "chb" + nameControl.ToString();
            control = new BooleanEditor(entry as PropertyEntry.Boolean, PropertyControl_ValueChanged);
        }
        else if (entry is PropertyEntry.Enumerated)
        {
            verticalShift = 3;
            name = "nud" + nameControl.ToString();
            control = new EnumeratedEditor(entry as PropertyEntry.Enumerated, PropertyControl_ValueChanged);
        }
        else if (entry is PropertyEntry.Integral)
        {
            verticalShift = 2;
            name = "cb" + nameControl.ToString();
            control = new IntegralEditor(entry as PropertyEntry.Integral, PropertyControl_ValueChanged);
        }
        else
        {
            verticalShift = 0;
        }

        if (control != null)
        {
            control.Name = name;
            control.Location = location;
            control.Width = width;
            control.TabIndex = tabIndex;
            toolTip1.SetToolTip(control, entry.Description);
        }
        return control;
    }

    public event PropertyChangedHandler ValueChanged;
    public event PropertyChangedHandler PropertyAdded;
    public event PropertyChangedHandler PropertyRemoved;

    private void OnValueChanged(PropertyGroupControl sender, PropertyEntry entry, string value)
    {
        if (ValueChanged != null)
            ValueChanged(sender, entry, value);
    }

    private void OnPropertyAdded(PropertyGroupControl sender, PropertyEntry entry, string value)
    {
        if (PropertyAdded != null)
            PropertyAdded(sender, entry, value);
    }

    private void OnPropertyRemoved(PropertyGroupControl sender, PropertyEntry entry, string value)
    {
        if (PropertyRemoved != null)
            PropertyRemoved(sender, entry, value);
    }

    /// <summary>
    /// Relays an edit as ValueChanged, with the editor's entry and its current value string.
    /// </summary>
    private void PropertyControl_ValueChanged(object sender, EventArgs e)
    {
        Control control = sender as Control;
        if (control != null && control is IPropertyEditor)
        {
            OnValueChanged(this, (control as IPropertyEditor).Property, (control as IPropertyEditor).GetValue());
            return;
        }
    }

    public event GroupDeletedHandler GroupDeleted;

    private void OnGroupDeleted()
    {
        if (GroupDeleted != null)
            GroupDeleted(this);
    }

    private void eventDeleteRow(object sender, EventArgs e)
    {
        var button = sender as Button;
        if (button == null)
            return;
        DeletePropertyEntry(button.Tag as Control);
    }

    /// <summary>
    /// Removes the row's label, button and editor, unregisters the key and drops the entry from the
    /// group. A group left empty raises GroupDeleted and is not laid out again. PropertyRemoved
    /// then fires with a null value. Expects Tag to be a PropertyGroup and the control to be an
    /// IPropertyEditor.
    /// </summary>
    private void DeletePropertyEntry(Control control)
    {
        if (control == null)
            return;
        var row = control.Tag as RowTag;
        if (row != null)
        {
            gbProperties.Controls.Remove(row.RowLabel);
            gbProperties.Controls.Remove(row.RowButton);
        }
        gbProperties.Controls.Remove(control);
        var graph = Tag as PropertyGroup;
        var prop = (control as IPropertyEditor).Property;
        if (ControlsByKey != null)
            ControlsByKey.Remove(graph.UniqueID + prop.UniqueID);
        graph.Properties.Remove(prop);
        if (graph.Properties.Count == 0)
            OnGroupDeleted();
        else
            LayoutRows();
        AlignColumns();
        OnPropertyRemoved(this, prop, null);
    }

    private void eventClickRemove(object sender, EventArgs e)
    {
        OnGroupDeleted();
    }

    internal bool ApplyFilter(string searchText)
    {
        // When the group name contains the text, every row is shown. Contains is case-sensitive,
        // and an empty search text matches everything.
        if (Tag != null && Tag is PropertyGroup && ((Tag as PropertyGroup).Name.Contains(searchText) == true))
        {
            foreach (Control ctrl in gbProperties.Controls)
            {
                if (ctrl.Tag != null && ctrl.Tag is RowTag)
                {
                    var row = ctrl.Tag as RowTag;
                    row.IsMatch = true;
                    ctrl.Visible = true;
                    row.RowLabel.Visible = true;
                }
            }
            LayoutRows();
            return true;
        }
        else
        {
            // Otherwise each row stays visible only if its property name contains the text. The
            // method returns true if at least one row matched.
            bool shouldHide = true;
            foreach (Control ctrl in gbProperties.Controls)
            {
                if (ctrl.Tag != null && ctrl.Tag is RowTag)
                {
                    var row = ctrl.Tag as RowTag;
                    var b = (ctrl as IPropertyEditor).Property.Name.Contains(searchText);
                    row.IsMatch = b;
                    ctrl.Visible = b;
                    row.RowLabel.Visible = b;
                    shouldHide &= !b;
                }
            }
            LayoutRows();
            return !shouldHide;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The container owns the tooltip and the image list created in InitializeComponent.
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PropertyGroupControl));
        this.lblPropertyGroupName = new System.Windows.Forms.Label();
        this.gbProperties = new System.Windows.Forms.GroupBox();
        this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
        this.deleteGroupButton = new System.Windows.Forms.Button();
        this.imglExpander = new System.Windows.Forms.ImageList(this.components);
        this.lblExpanderIcon = new System.Windows.Forms.Label();
        this.pnlHeader = new System.Windows.Forms.Panel();
        this.pnlHeader.SuspendLayout();
        this.SuspendLayout();
        // 
        // lblPropertyGroupName
        // 
        this.lblPropertyGroupName.AutoSize = true;
        this.lblPropertyGroupName.Cursor = System.Windows.Forms.Cursors.Hand;
        this.lblPropertyGroupName.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblPropertyGroupName.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(186)));
        this.lblPropertyGroupName.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
        this.lblPropertyGroupName.ImageKey = "(none)";
        this.lblPropertyGroupName.Location = new System.Drawing.Point(16, 0);
        this.lblPropertyGroupName.Name = "lblPropertyGroupName";
        this.lblPropertyGroupName.Size = new System.Drawing.Size(0, 13);
        this.lblPropertyGroupName.TabIndex = 0;
        this.lblPropertyGroupName.Click += new System.EventHandler(this.eventClickExpand);
        // 
        // gbProperties
        // 
        this.gbProperties.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gbProperties.Location = new System.Drawing.Point(0, 16);
        this.gbProperties.Name = "gbProperties";
        this.gbProperties.Padding = new System.Windows.Forms.Padding(3, 12, 3, 6);
        this.gbProperties.Size = new System.Drawing.Size(300, 184);
        this.gbProperties.TabIndex = 1;
        this.gbProperties.TabStop = false;
        // 
        // deleteGroupButton
        // 
        this.deleteGroupButton.Dock = System.Windows.Forms.DockStyle.Right;
        this.deleteGroupButton.Image = ((System.Drawing.Image)(resources.GetObject("bDelete.Image")));
        this.deleteGroupButton.Location = new System.Drawing.Point(281, 0);
        this.deleteGroupButton.Name = "bDelete";
        this.deleteGroupButton.Size = new System.Drawing.Size(16, 16);
        this.deleteGroupButton.TabIndex = 4;
        this.toolTip1.SetToolTip(this.deleteGroupButton, "Delete group");
        this.deleteGroupButton.UseVisualStyleBackColor = true;
        this.deleteGroupButton.Visible = false;
        this.deleteGroupButton.Click += new System.EventHandler(this.eventClickRemove);
        // 
        // imglExpander
        // 
        this.imglExpander.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imglExpander.ImageStream")));
        this.imglExpander.TransparentColor = System.Drawing.Color.Magenta;
        this.imglExpander.Images.SetKeyName(0, "Expanded.bmp");
        this.imglExpander.Images.SetKeyName(1, "Collapsed.bmp");
        // 
        // lblExpanderIcon
        // 
        this.lblExpanderIcon.Cursor = System.Windows.Forms.Cursors.Hand;
        this.lblExpanderIcon.Dock = System.Windows.Forms.DockStyle.Left;
        this.lblExpanderIcon.ImageIndex = 0;
        this.lblExpanderIcon.ImageList = this.imglExpander;
        this.lblExpanderIcon.Location = new System.Drawing.Point(0, 0);
        this.lblExpanderIcon.MaximumSize = new System.Drawing.Size(16, 16);
        this.lblExpanderIcon.MinimumSize = new System.Drawing.Size(16, 16);
        this.lblExpanderIcon.Name = "lblExpanderIcon";
        this.lblExpanderIcon.Size = new System.Drawing.Size(16, 16);
        this.lblExpanderIcon.TabIndex = 0;
        this.lblExpanderIcon.Click += new System.EventHandler(this.eventClickExpand);
        // 
        // pnlHeader
        // 
        this.pnlHeader.Controls.Add(this.deleteGroupButton);
        this.pnlHeader.Controls.Add(this.lblPropertyGroupName);
        this.pnlHeader.Controls.Add(this.lblExpanderIcon);
        this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
        this.pnlHeader.Location = new System.Drawing.Point(0, 0);
        this.pnlHeader.Name = "pnlHeader";
        this.pnlHeader.Padding = new System.Windows.Forms.Padding(0, 0, 3, 0);
        this.pnlHeader.Size = new System.Drawing.Size(300, 16);
        this.pnlHeader.TabIndex = 2;
        // 
        // PropertyGroupControl
        // 
        this.Controls.Add(this.gbProperties);
        this.Controls.Add(this.pnlHeader);
        this.Name = "PropertyGroupControl";
        this.Size = new System.Drawing.Size(300, 200);
        this.pnlHeader.ResumeLayout(false);
        this.pnlHeader.PerformLayout();
        this.ResumeLayout(false);
    }

    /// <summary>
    /// Links an editor to its caption label and its delete button; the button is null when row
    /// buttons were off. IsMatch holds the last filter result, and LayoutRows skips rows where it
    /// is false.
    /// </summary>
    protected class RowTag
    {
        public Label RowLabel;
        public Button RowButton;
        public bool IsMatch = true;

        public RowTag(Label label, Button button)
        {
            RowLabel = label;
            RowButton = button;
        }
    }

    public delegate void GroupDeletedHandler(PropertyGroupControl sender);
    /// <summary>
    /// value is the editor's current string value; PropertyRemoved passes null.
    /// </summary>
    public delegate void PropertyChangedHandler(PropertyGroupControl sender, PropertyEntry entry, string value);
}
