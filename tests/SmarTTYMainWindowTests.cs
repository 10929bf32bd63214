using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;

/// <summary>
/// The main window of the SSH terminal program (part 015) shows its controller's sessions, their
/// tabs, the search bar, the file list and the transfers through bindings; WPF does not run here,
/// so the bindings of the window's XAML are followed against the program's own types, from the
/// controller that the window takes as its DataContext.
/// </summary>
public class SmarTTYMainWindowTests
{
    static readonly Type Controller = typeof(SmarTTY.GUI.SmarTTYCommandLine).Assembly.GetType("SmarTTY.GUI.Backend.MainWindowController", true);

    [Fact]
    public void EveryBindingOfTheMainWindowNamesAMemberOfWhatItIsBoundTo()
    {
        var xaml = XDocument.Load(Path.Combine(Path.GetDirectoryName(SourceFile()), "..", "015_SmarTTYGUI", "src", "MainWindow.xaml"));
        var unresolved = new List<string>();
        Walk(xaml.Root, Controller, unresolved);
        Assert.Empty(unresolved);
    }

    static string SourceFile([CallerFilePath] string path = null) => path;

    /// <summary>
    /// DataContext changes the type below; the templates of an items control are bound to its
    /// items, the template of a content control to its content. A selection or a text box writes
    /// back, so its property must be settable.
    /// </summary>
    static void Walk(XElement element, Type context, List<string> unresolved)
    {
        Type items = null, content = null;
        foreach (var attribute in element.Attributes())
        {
            string value = attribute.Value;
            if (context == null || !value.StartsWith("{Binding "))
                continue;
            string path = value.Substring(9).Split(',', '}')[0].Trim();
            var property = Resolve(context, path, out var type);
            string name = attribute.Name.LocalName;
            bool writesBack = name == "SelectedItem" || name == "SelectedIndex" || (element.Name.LocalName == "TextBox" && name == "Text");
            if (property == null || (writesBack && property.GetSetMethod() == null))
                unresolved.Add(element.Name.LocalName + "." + name + " = " + path + " on " + context.Name);
            else if (name == "DataContext")
                context = type;
            else if (name == "ItemsSource")
                items = type?.GetInterfaces().Concat(new[] { type }).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
            else if (name == "Content")
                content = type;
        }

        foreach (var child in element.Elements())
        {
            string name = child.Name.LocalName;
            bool template = name.EndsWith(".ItemTemplate") || name.EndsWith(".ContentTemplate") || name.EndsWith(".View");
            Walk(child, template ? (name.EndsWith(".ContentTemplate") && items == null ? content : items) : context, unresolved);
        }
    }

    static System.Reflection.PropertyInfo Resolve(Type type, string path, out Type resultType)
    {
        System.Reflection.PropertyInfo property = null;
        resultType = type;
        foreach (string part in path.Split('.'))
        {
            // A property of a type that does not load here (a WPF type, or one nested in a window)
            // cannot be followed further.
            if (property != null && resultType == null)
                return property;
            property = resultType.GetProperty(part);
            if (property == null)
                return null;
            try
            {
                resultType = property.PropertyType;
            }
            catch (Exception)
            {
                resultType = null;
            }
        }
        return property;
    }
}
