/*
 * Extension methods that read and write a property container's value as a string, a list or a
 * boolean. Each method picks the member to use by pattern matching on the interfaces the container
 * implements. Each switch tests its cases from top to bottom, so a container implementing several
 * interfaces is handled by the first case that matches. A container that matches no case makes the
 * method throw, naming the container and the kind of value asked for.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using MeldeTia;

public static class PropertyExtensions
{
    public static void SetString(this VariableModel.IPropertyContainer property, string value)
    {
        switch (property)
        {
			// IDisplayable is checked before IDescribed, so a container implementing both gets its
			// Title set and its Description left alone.
			case VariableModel.IDisplayable t:
				t.Title = value;
                break;
            case VariableModel.IDescribed g:
                g.Description = value;
                break;
            // A single string becomes a one-item list, and a null value is stored as an empty
            // string rather than as a null item.
            case VariableModel.IArrayHolder t:
                t.Items = new[] { value ?? "" };
                break;
            case VariableModel.IRegistry t:
                t.Load(new[] { value ?? "" });
                break;
            default:
                throw new Exception(String.Format("{0} is not a string property", property));
        }
    }

    public static void SetList(this VariableModel.IPropertyContainer property, string[] value)
    {
        switch (property)
        {
            case VariableModel.IArrayHolder t:
                t.Items = value;
                break;
            case VariableModel.IRegistry t:
                t.Load(value);
                break;
            default:
                throw new Exception(String.Format("{0} is not a list property", property));
        }
    }

    public static void SetBool(this VariableModel.IPropertyContainer property, bool value)
    {
        switch (property)
        {
            case VariableModel.IToggleable lp:
                lp.Enabled = value;
                break;
            case VariableModel.IDescribed g:
                // The chosen child is the first whose Type is "Yes" for true or "No" for false,
                // and its Name becomes the description.
                var descr = value ? g.Children.FirstOrDefault(v => v.Type == "Yes") : g.Children.FirstOrDefault(v => v.Type == "No");

                // Description is left unchanged when the matching child has no Name.
                if(descr.Name != null)
                    g.Description = descr.Name;
                break;

            default:
                throw new Exception(String.Format("{0} is not a boolean property", property));
        }
    }

    public static string GetString(this VariableModel.IPropertyContainer property)
    {
        switch (property)
        {
            case VariableModel.IDisplayable t:
                return t.Title;
            case VariableModel.IDescribed t:
                    return t.Description;
            default:
                throw new Exception(String.Format("{0} is not a string property", property));
        }
    }

    public static bool GetBool(this VariableModel.IPropertyContainer property)
    {
        switch (property)
        {
            case VariableModel.IToggleable t:
                return t.Enabled;
            default:
                throw new Exception(String.Format("{0} is not a boolean property", property));
        }
    }

    /// <summary>
    /// Registry entries are flattened to their Label2 values.
    /// </summary>
    public static string[] GetList(this VariableModel.IPropertyContainer property)
    {
        switch (property)
        {
            case VariableModel.IArrayHolder t:
                return t.Items;
            case VariableModel.IRegistry t:
                return t.Entries.ArraySelect(v => v.Label2);
            default:
                throw new Exception(String.Format("{0} is not a list property", property));
        }
    }

    public static void AppendList(this VariableModel.IPropertyContainer property, string[] items)
    {
        switch (property)
        {
            case VariableModel.IArrayHolder t:
                // Appending keeps the existing order: ["a"] plus ["b","c"] gives ["a","b","c"].
                // Both sides pass through EnsureNotNull first.
                t.Items = t.Items.EnsureNotNull().Concat(items.EnsureNotNull()).ToArray();
                break;
            case VariableModel.IRegistry t:
                // A registry is rebuilt by reloading all current Label2 values followed by the new
                // items.
                t.Load(t.Entries.Select(v => v.Label2).Concat(items.EnsureNotNull()).ToArray());
                break;
            default:
                throw new Exception(String.Format("{0} is not a list property", property));
        }
    }

    public static void RemoveListItem(this VariableModel.IPropertyContainer property, string item)
    {
        switch (property)
        {
            case VariableModel.IArrayHolder t:
                // Except is a set operation, so every copy of item is dropped and the remaining
                // duplicates collapse: [a,b,b,c] minus c yields [a,b].
                t.Items = t.Items.EnsureNotNull().Except(new[] { item }).ToArray();
                break;
            case VariableModel.IRegistry t:
                // Looks up the entry by its Label2 and throws, naming the item, when no entry
                // matches.
                var v = t.Entries.FirstOrDefault(v2 => v2.Label2 == item) ?? throw new Exception("The property value does not contain '" + item + "'");
                t.Contains(v);
                break;
            default:
                throw new Exception(String.Format("{0} is not a list property", property));
        }
    }
}
