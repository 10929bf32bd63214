using System.ComponentModel;
using System.Linq;
using GardaTec.Dialogs;
using static VariableModel;
using ProjectTarget = ProjectModel2.ProjectTarget;

/// <summary>
/// The references that the edit manager's reference editor shows (the targets a target links,
/// the Vitis app's libraries, the Pico SDK's components): in their own piece of the class, as they
/// need nothing else of it.
/// </summary>
internal partial class CMakeEditManager
{
    /// <summary>
    /// Where a reference of the reference editor comes from (EditableTargetReference.Source).
    /// </summary>
    public enum ReferenceSource
    {
        Available,
        CodeModel,
        Property,
    }

    public partial class EditableTargetReference : INotifyPropertyChanged, IEditableReference
    {
        /// <summary>
        /// Where the reference was found: another target of the project (Available), the code
        /// model's own dependencies (CodeModel) or an entry of a reference property (Property).
        /// </summary>
        public readonly ReferenceSource Source;
        public string Name { get; set; }
        public bool IsEditable { get; set; }
        public readonly bool WasSelectedInitially;
        bool _IsSelected;

        /// <summary>
        /// The target (or ReferenceKey) that the reference names; null for a name only.
        /// </summary>
        public object Tag { get; set; }
        public string TargetType { get; set; }
        public string PathHint { get; set; }
        public bool ProducesImportLibrary { get; set; }
        public ProjectReferenceIcon Icon { get; set; }

        /// <summary>
        /// The reference property and its entry that name the target (for a Property reference).
        /// </summary>
        public readonly IRegistry Property;
        public readonly INamed Token;

        public bool HasChanged => IsSelected != WasSelectedInitially;

        /// <summary>
        /// A property entry that is not a plain name (a variable or a generator expression): the
        /// dialog's ticks do not add or remove it.
        /// </summary>
        public bool UsesSpecialSyntax
        {
            get => _UsesSpecialSyntax ?? (Token != null && Name != null && (Name.Contains("${") || Name.Contains("$<")));
            set => _UsesSpecialSyntax = value;
        }
        bool? _UsesSpecialSyntax;

        public EditableTargetReference(ProjectTarget target, ReferenceSource source, bool isSelected)
        {
            Source = source;
            Name = target.RawModel.name;
            IsSelected = WasSelectedInitially = isSelected;
            Tag = target;
            TargetType = target.RawModel.type;
            if (target.RawModel.nameOnDisk != null)
                PathHint = "(" + target.RawModel.nameOnDisk + ")";

            // The import library is detected by the cmse-implib linker flag in the link fragments.
            ProducesImportLibrary = target.RawModel.link.commandFragments?.Any(f => f.fragment?.Contains("-Wl,--cmse-implib") ?? false) ?? false;
            if (CMakeProject.IsTestFrameworkTarget(target))
                Icon = ProjectReferenceIcon.TestFramework;
        }

        public EditableTargetReference(string name, string pathHint, bool isSelected, object tag = null)
        {
            Source = ReferenceSource.Available;
            Name = name;
            IsSelected = WasSelectedInitially = isSelected;
            PathHint = pathHint;
            Tag = tag;
        }

        /// <summary>
        /// Reference read from a property entry. It copies type, hint, tag and icon from the
        /// matching target reference when there is one.
        /// </summary>
        public EditableTargetReference(IRegistry property, INamed token, EditableTargetReference linkedReference)
        {
            Source = ReferenceSource.Property;
            IsEditable = true;
            IsSelected = WasSelectedInitially = true;
            Name = token.Label2;
            Property = property;
            Token = token;
            if (linkedReference != null)
            {
                TargetType = linkedReference.TargetType;
                PathHint = linkedReference.PathHint;
                Tag = linkedReference.Tag;
                Icon = linkedReference.Icon;
                ProducesImportLibrary = linkedReference.ProducesImportLibrary;
            }
        }

        public bool IsSelected
        {
            get
            {
                return _IsSelected;
            }
            set
            {
                _IsSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsSelected"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            return Name;
        }
    }

    public class EditableReferenceSet
    {
        public EditableTargetReference[] References;
    }
}
