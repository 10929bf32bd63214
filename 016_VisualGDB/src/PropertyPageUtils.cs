/*
 * Hosts a property grid from the IDE's property browser inside a COM property page and shows
 * objects in it through custom type descriptors. SetObjects takes the service provider and
 * per-page targets from hosts and wraps each target in an ObjectDescriptor; Activate builds the
 * grid lazily, parents it to the page window and pushes the targets to it. With change
 * notification on, edits are held in the property descriptors, mark the page dirty through
 * ValueChanged, and reach the targets only when Apply commits them inside commit scopes.
 * Properties built from parsed values take their editors from EditorFactory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Designer.Interfaces;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;

[ComVisible(true)]
public class ManagedPropertyPage : IPropertyPage, IVsPropertyPage
{
    Control _mainControl;
    readonly string _title;
    IPropertyPageSite _Site;

    public readonly string CategoryName;

    /// <summary>
    /// Keyboard and mouse message ranges; TranslateAccelerator hands only messages inside them to
    /// the dialog manager.
    /// </summary>
    const int WM_KEYFIRST = 0x100;
    const int WM_KEYLAST = 0x108;
    const int WM_MOUSEFIRST = 0x200;
    const int WM_MOUSELAST = 0x20A;

    public ManagedPropertyPage(string title, string category = null)
    {
        _title = title;
        CategoryName = category;
    }

    public void SetPageSite(IPropertyPageSite pPageSite)
    {
        _Site = pPageSite;
    }

    public void Activate(IntPtr hWndParent, RECT[] pRect, int bModal)
    {
        // Without a service provider from SetObjects the property browser cannot be reached, so
        // the page shows nothing.
        if (_IServiceProvider == null)
            return;

        // The grid is built once and reused across activations until Deactivate disposes it.
        if (_Grid == null)
        {
            var browser = new Microsoft.VisualStudio.Shell.ServiceProvider(_IServiceProvider).GetService(typeof(IVSMDPropertyBrowser)) as IVSMDPropertyBrowser;
            _Grid = browser.CreatePropertyGrid();
            _mainControl = Control.FromHandle(_Grid.Handle);
            if (_mainControl == null)
                throw new Exception("Failed to get a WinFOrms control from a control handle returned by IVSMDPropertyBrowser");
        }

        // Only the first rectangle is used, size taken from its edges, so (10,20)-(560,320) places
        // a 550 by 300 grid at (10,20).
        var rc = pRect[0];
        _mainControl.Parent = Control.FromHandle(hWndParent);
        _mainControl.Size = new Size(rc.right - rc.left, rc.bottom - rc.top);
        _mainControl.Location = new Point(rc.left, rc.top);
        _mainControl.Visible = true;

        // No toolbar; properties are sorted by category and alphabetically.
        _Grid.SetOption(_PROPERTYGRIDOPTION.PGOPT_TOOLBAR, false);
        _Grid.GridSort = _PROPERTYGRIDSORT.PGSORT_CATEGORIZED | _PROPERTYGRIDSORT.PGSORT_ALPHABETICAL;

        SetParent(_Grid.Handle, hWndParent);
        // Pushes targets set before activation into the new grid.
        RefreshSelection();
    }

    protected void RefreshSelection()
    {
        if (_currentTargets != null && _Grid != null)
        {
            // Each pointer from GetIUnknownForObject holds a reference; the finally block releases
            // every one and frees the native block even if loading or refreshing throws.
            var ptrs = _currentTargets.Select(Marshal.GetIUnknownForObject).ToArray();
            IntPtr pagePointer = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(IntPtr)) * ptrs.Length);
            try
            {
                // Targets get PrepareLoad before the grid reads their properties.
                foreach (var obj in _currentTargets)
                    obj.PrepareLoad();

                Marshal.Copy(ptrs, 0, pagePointer, ptrs.Length);
                // The grid interface of the SDK takes the pointers themselves (a 32-bit copy of
                // the block's address would be cut short in a 64-bit IDE).
                _Grid.SetSelectedObjects(ptrs.Length, ptrs);
                _Grid.Refresh();
            }
            finally
            {
                if (pagePointer != IntPtr.Zero)
                    Marshal.FreeCoTaskMem(pagePointer);
                foreach (var p in ptrs)
                    Marshal.Release(p);
            }
        }
    }

    public void Deactivate()
    {
        if (_Grid != null)
        {
            _Grid.Dispose();
            // Clearing the grid and control makes the next Activate build a fresh grid.
            _Grid = null;
            _mainControl = null;
        }
    }

    public void GetPageInfo(PROPPAGEINFO[] pPageInfo)
    {
        // Reports the title and a fixed size of 550 by 300.
        pPageInfo[0] = new PROPPAGEINFO()
        {
            pszTitle = _title,
            SIZE = new SIZE() { cx = 550, cy = 300 },
        };
    }

    ObjectDescriptor[] _currentTargets;

    public void SetObjects(uint cObjects, object[] pUnkList)
    {
        // The provider comes from the first host in the list; a non-null list whose first host
        // gives none is rejected, while a null list clears the targets.
        _IServiceProvider = pUnkList?.OfType<IManagedPropertyHost>().FirstOrDefault()?.ServiceProvider;

        if (_IServiceProvider == null && pUnkList != null) 
            throw new Exception("Object editable with ManagedPropertyPage should implement IManagedBrowseObjectHost");

        if (pUnkList == null)
            _currentTargets = null;
        else
        {
            var pageType = GetType();
            // Each host is asked for a service keyed by this page's runtime type, so each page
            // class gets its own target; null answers are skipped and the rest wrapped with
            // notification on.
            _currentTargets = pUnkList.OfType<IManagedPropertyHost>().Select(o => o.GetService(pageType)).Where(x => x != null).Select(Convert).ToArray();
        }
        // A new selection starts clean before the grid is refreshed.
        IsDirty = false;
        RefreshSelection();
    }

    ObjectDescriptor Convert(object src)
    {
        // Notification on makes edits pending until Apply, and OnObjectChanged marks the page
        // dirty on each edit.
        return new ObjectDescriptor(new ObjectWrapper() { TargetObject = src }, true, OnObjectChanged);
    }

    void OnObjectChanged(object sender, ObjectDescriptor.ValueChangedEventArgs e)
    {
        IsDirty = true;
    }

    bool IsDirty
    {
        get => _IsDirty;
        set
        {
            // Only real changes reach the site; clearing the flag sends status 0.
            if (_IsDirty == value)
                return;

            _IsDirty = value;
            _Site?.OnStatusChange((uint)(_IsDirty ? PROPPAGESTATUS.PROPPAGESTATUS_DIRTY : 0));
        }
    }

    public void Show(uint nCmdShow)
    {
        _mainControl.Visible = true;
    }

    public void Move(RECT[] pRect)
    {
        var rc = pRect[0];
        if (_mainControl != null)
        {
            _mainControl.Size = new Size(rc.right - rc.left, rc.bottom - rc.top);
            _mainControl.Location = new Point(rc.left, rc.top);
        }
    }

    /// <summary>
    /// COM convention: S_OK (0) means dirty, S_FALSE (1) means clean.
    /// </summary>
    public int IsPageDirty() => _IsDirty ? 0 : 1;

    public int Apply()
    {
        if (_currentTargets != null)
        {
            // Commit scopes of all targets are opened before any pending value is written and
            // disposed together after the last; BeginCommit gives null for targets that are not
            // scope factories.
            using (new DisposableGroup(_currentTargets.Select(t => t.BeginCommit())))
            {
                foreach (var obj in _currentTargets)
                    obj.CommitChanges();
            }
        }

        // Reached only if every commit returned, so a throwing commit leaves the page dirty.
        IsDirty = false;

        return 0;
    }

    public void Help(string pszHelpDir)
    {
    }

    //Required to get the property page to react to the keyboard
    [DllImport("User32", ExactSpelling = true, CharSet = CharSet.Auto)]
    public static extern IntPtr SetParent(
        IntPtr hWnd, // child window
        IntPtr hWndNewParent // new parent
        );

    [DllImport("user32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
    public static extern bool IsDialogMessageA(IntPtr hDlg, ref MSG lpMsg);

    /// <summary>
    /// S_OK tells the caller the dialog manager consumed the message; S_FALSE lets it go on to
    /// normal handling.
    /// </summary>
    public int TranslateAccelerator(MSG[] pMsg)
    {
        if (pMsg == null)
            throw new ArgumentNullException("arrMsg");

        var msg = pMsg[0];

        //See http://referencesource.microsoft.com/#Designer/Designers/DocumentOutline/VSMDDocOutlinePropPage.cs,450
        if (!(msg.message >= WM_KEYFIRST &&
              msg.message <= WM_KEYLAST) &&
            !(msg.message >= WM_MOUSEFIRST &&
              msg.message <= WM_MOUSELAST))
            return VSConstants.S_FALSE;

        //http://referencesource.microsoft.com/#VsPublishHelpers/Hierarchy/SlnExplorerHelpAttribute.cs,548
        if (!IsDialogMessageA(_mainControl.Handle, ref msg))
            return VSConstants.S_FALSE;

        return VSConstants.S_OK;
    }

    public int CategoryTitle(uint category, out string name)
    {
        // Only category 0 has a title, the one given to the constructor; when that is null the
        // result is S_FALSE too.
        if (category == 0)
            name = CategoryName;
        else
            name = null;
        return name == null ? VSConstants.S_FALSE : VSConstants.S_OK;
    }

    Microsoft.VisualStudio.OLE.Interop.IServiceProvider _IServiceProvider;

    private IVSMDPropertyGrid _Grid;
    bool _IsDirty;
}

[ComVisible(true)]
public partial class ObjectDescriptor : ICustomTypeDescriptor
{
    /// <summary>
    /// A fresh default object of the target's type, null when no public parameterless constructor
    /// exists; it goes to PropertyItem.Create along with the target.
    /// </summary>
    object instance;
    private readonly object target;
    protected readonly ObjectWrapper host;

    private AttributeCollection attributes = AttributeCollection.Empty;

    /// <summary>
    /// When true, descriptors cache edits instead of writing them at once.
    /// </summary>
    bool notifyChanges;
    private ObjectPropertyDescriptor[] properties;

    public event EventHandler<ValueChangedEventArgs> ValueChanged;

    public ObjectDescriptor(ObjectWrapper host)
    {
        this.host = host;
        target = host.TargetObject;
        instance = target.GetType().GetConstructor(new Type[0])?.Invoke(new object[0]);
    }

    public ObjectDescriptor(ObjectWrapper host, bool notifyChanges, EventHandler<ValueChangedEventArgs> changed) : this(host)
    {
        this.notifyChanges = notifyChanges;
        if (changed != null)
            ValueChanged += changed;
    }

    public void PrepareLoad()
    {
        (target as IPreLoadable)?.BeforeLoad();
    }

    void RaiseChanged(ObjectPropertyDescriptor descriptor, object component, object value)
    {
        // Descriptor, component and value are not passed on; listeners only learn that something
        // changed.
        ValueChanged?.Invoke(this, new ValueChangedEventArgs());
    }

    public AttributeCollection GetAttributes() => attributes;

    public string GetClassName() => host.ClassName;
    public string GetComponentName() => host.Name;
    public TypeConverter GetConverter()
    {
        return null;
    }

    public EventDescriptor GetDefaultEvent()
    {
        return null;
    }

    public PropertyDescriptor GetDefaultProperty()
    {
        return null;
    }

    public object GetEditor(Type editorBaseType)
    {
        return null;
    }

    public EventDescriptorCollection GetEvents()
    {
        return EventDescriptorCollection.Empty;
    }

    public EventDescriptorCollection GetEvents(Attribute[] attributes)
    {
        return EventDescriptorCollection.Empty;
    }

    public PropertyDescriptorCollection GetProperties()
    {
        // Descriptors are built once and cached: a provider target lists its own options, other
        // targets expose public properties by reflection, and entries that fail to build are
        // dropped.
        if (properties == null)
        {
            if (target is IPropertyListProvider provider)
                properties = provider.Options.EnsureNotNull().Select(d => EditablePropertyDescriptor.Create(this, d, provider)).WhereNotNullArray();
            else
                properties = target.GetType().GetProperties().Select(CreateDescriptor).WhereNotNullArray();
        }
        return new PropertyDescriptorCollection(properties);
    }

    public PropertyDescriptorCollection GetProperties(Attribute[] attributes)
    {
        // Attribute filters are ignored; the full set is always returned.
        return GetProperties();
    }

    public object GetPropertyOwner(PropertyDescriptor pd)
    {
        return this;
    }

    public IDisposable BeginCommit() => (target as ICommitScopeFactory)?.CreateCommitScope();

    public void CommitChanges()
    {
        // Before the first GetProperties call no descriptors exist, so nothing is pending to
        // write.
        if (properties == null)
            return;
        foreach (var p in properties)
            p.CommitPending();
    }

    private ObjectPropertyDescriptor CreateDescriptor(PropertyInfo prop)
    {
        return PropertyItem.Create(this, prop, target, instance);
    }

    public class ValueChangedEventArgs : EventArgs
    {
    }

    private class ValueTypeConverter : TypeConverter
    {
        private IValueEditor editor;
        /// <summary>
        /// Maps each suggested item's ToString text to the item so GetCachedItem can turn a chosen
        /// caption back into it; null until a suggestion list with items has been fetched.
        /// </summary>
        private Dictionary<string, IValueItem> valueCache;

        public ValueTypeConverter(IValueEditor editor)
        {
            this.editor = editor;
        }

        public override object CreateInstance(ITypeDescriptorContext context, IDictionary propertyValues)
        {
            return base.CreateInstance(context, propertyValues);
        }

        public IValueItem GetCachedItem(string key)
        {
            var cache = valueCache;
            if (cache == null)
                return null;
            return cache.GetOrDefault(key);
        }

        public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
        {
            if (editor.SuggestedValues == null)
                return base.GetStandardValues(context);

            // Rebuilt on each fetch, and left null when no suggestion is an IValueItem.
            valueCache = null;
            var values = editor.SuggestedValues;
            foreach (var item in values.OfType<IValueItem>())
            {
                if (valueCache == null)
                    valueCache = new Dictionary<string, IValueItem>();
                valueCache[item.ToString()] = item;
            }

            return new StandardValuesCollection(values);
        }

        public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
        {
            // An exclusive list blocks typed text; editors that accept custom values leave it
            // editable.
            return !editor.SupportsCustomValues;
        }

        public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
        {
            return editor.SuggestedValues != null;
        }

        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
                return true;
            return base.CanConvertFrom(context, sourceType);
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return base.CanConvertTo(context, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // Values pass through unchanged.
            return value;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // Null shows as empty text.
            if (destinationType == typeof(string))
                return value?.ToString() ?? "";
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override bool IsValid(ITypeDescriptorContext context, object value)
        {
            return base.IsValid(context, value);
        }
    }

    private abstract class ObjectPropertyDescriptor : PropertyDescriptor
    {
        protected readonly ObjectDescriptor owner;
        protected readonly object component;
        /// <summary>
        /// cachedValue holds an edit not yet written, and hasPending says it is valid, since null
        /// is a legal pending value.
        /// </summary>
        private object cachedValue;
        private bool hasPending;

        protected ObjectPropertyDescriptor(ObjectDescriptor owner, object component, string name, Attribute[] attrs)
            : base(name, attrs)
        {
            this.owner = owner;
            this.component = component;
        }

        protected abstract object GetRawValue();
        protected abstract void SetRawValue(object value);
        public abstract override bool IsReadOnly { get; }
        public abstract override Type PropertyType { get; }
        protected abstract bool IsDefaultRawValue(object value);

        public override bool CanResetValue(object component)
        {
            return false;
        }

        public override Type ComponentType => component.GetType();

        public override object GetValue(object component)
        {
            try
            {
                // A pending edit is shown instead of the raw value, so the grid reflects what
                // Apply will write; read failures are logged and shown as null.
                if (hasPending)
                    return cachedValue;
                else
                    return GetRawValue();
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to query value for the '" + Name + "' property");
                return null;
            }
        }

        protected virtual bool SupportsPending => false;

        public override void SetValue(object component, object value)
        {
            // Descriptors with SupportsPending, or owners without notification, write at once; in
            // every case the change event fires.
            if (owner.notifyChanges && !SupportsPending)
            {
                hasPending = true;
                cachedValue = value;
            }
            else
            {
                SetRawValue(value);
            }
            owner.RaiseChanged(this, component, value);
        }

        public void CommitPending()
        {
            if (hasPending)
            {
                // The flag is cleared only after a write that returns, so a throwing setter keeps
                // the value for the next Apply.
                SetRawValue(cachedValue);
                hasPending = false;
            }
        }

        public override void ResetValue(object component)
        {
        }

        public override bool ShouldSerializeValue(object component)
        {
            // The current value, pending one included, counts as set only when it differs from the
            // default, which is how the grid marks changed values in bold.
            object value = GetValue(component);
            return !IsDefaultRawValue(value);
        }
    }

    private abstract class EditablePropertyDescriptor : ObjectPropertyDescriptor
    {
        private readonly VariableModel.IPropertyContainer source;

        public EditablePropertyDescriptor(ObjectDescriptor owner, object component, string name, Attribute[] attrs, VariableModel.IPropertyContainer source)
            : base(owner, component, name, attrs)
        {
            this.source = source;
        }

        public override bool IsReadOnly => false;

        public override Type PropertyType => typeof(string);

        internal static ObjectPropertyDescriptor Create(ObjectDescriptor owner, VariableModel.ParsedValue init, IPropertyListProvider provider)
        {
            // A missing name falls back to fixed text; the descriptor's own name is an identifier
            // form of it, while DisplayNameAttribute keeps the readable text.
            string name = init.Name ?? "Unknown Property";
            List<Attribute> attrs = new List<Attribute>() { new DisplayNameAttribute(name), new DesignerSerializationVisibilityAttribute(DesignerSerializationVisibility.Visible) };
            if (init.Text != null)
                attrs.Add(new DescriptionAttribute(init.Text));

            string xname = NativePath.SanitizeName(name, NativePath.SanitizeOptions.Identifier);

            // A zero separator becomes ';' on the parsed value itself before any editor is built,
            // so list editors split on semicolons by default.
            if (init.Separator == 0)
                init.Separator = ';';

            // Failures are logged and, like owners with no editor, give null, which GetProperties
            // drops.
            try
            {
                var editor = EditorFactory.CreateEditor(init);
                if (editor != null)
                    return new SimplePropertyDescriptor(owner, editor, provider, xname, attrs.ToArray());
            }
            catch (Exception ex)
            {
                Diagnostics2.Log.Error(ex, "failed to instantiate the '" + name + "' property");
            }

            return null;
        }
    }
}
