/*
 * Resolves a WPF binding's dotted path to the object and the reflected property it ends on, so a
 * value can be written straight into the binding source. UpdateSource builds a ParsedBinding from
 * an element's binding expression, optionally runs the value back through the binding's converter,
 * and then calls Set. When the path cannot be resolved, UpdateSource instead writes or clears the
 * dependency property, depending on the flags. Set calls UpdateSource again when the target is
 * itself a FrameworkElement with a matching dependency property, so chains of bindings are
 * followed.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Reflection;
using System.ComponentModel;

namespace Dravidor.GUI
{
	public class ParsedBinding
	{
		public readonly object Target;
		public readonly PropertyInfo Property;
		public readonly BindingExpression Expression;
		public ParsedBinding(BindingExpression expr, object fallbackDataContext = null)
		{
			Expression = expr;
			if (expr != null)
				try
				{
					// For the path "A.B.C", A and then B are read starting from the data item, and
					// C is looked up on the result; any failure is swallowed and leaves Target or
					// Property null, so IsValid is false.
					var path = expr.ParentBinding.Path.Path.Split('.');
					if (path.Length == 1)
					{
						// When the expression has no data item, the fallback context chosen by
						// UpdateSource's flags is used in its place.
						Target = expr.DataItem ?? fallbackDataContext;
						Property = Target?.GetType().GetProperty(path[0]);
					}
					else
					{
						var currentNode = expr.DataItem ?? fallbackDataContext;
						foreach (var chain in path.Take(path.Length - 1))
						{
							var prop = currentNode.GetType().GetProperty(chain);
							currentNode = prop.GetValue(currentNode, null);
							// A null value partway along the path throws; the catch below turns
							// this into an unresolved binding.
							if (currentNode == null)
								throw new Exception("No target for " + prop.Name);
						}
						Property = currentNode.GetType().GetProperty(path.Last());
						Target = currentNode;
					}
				}
				catch { }
		}

		public static void UpdateSource(FrameworkElement obj, DependencyProperty property, object value, ParsedBindingFlags flags = ParsedBindingFlags.SetDirectlyIfNoBinding)
		{
			object fallbackDataContext = null;
			// FallbackToDataContext takes precedence, and the parent's DataContext is used only
			// when that flag is absent.
			if ((flags & ParsedBindingFlags.FallbackToDataContext) != 0)
				fallbackDataContext = obj.DataContext;
			else if ((flags & ParsedBindingFlags.DeferToParent) != 0)
				fallbackDataContext = (obj.Parent as FrameworkElement)?.DataContext;
			var parsed = new ParsedBinding(obj.GetBindingExpression(property), fallbackDataContext);
			// With AllowReverseConversion the binding's own converter turns the value back into
			// the source's type before it is written.
			var converter = parsed.Expression?.ParentBinding?.Converter;
			if ((flags & ParsedBindingFlags.AllowReverseConversion) != 0 && converter != null && parsed.IsValid)
				value = converter.ConvertBack(value, parsed.Property.PropertyType, parsed.Expression.ParentBinding.ConverterParameter, parsed.Expression.ParentBinding.ConverterCulture ?? System.Globalization.CultureInfo.CurrentCulture);
			// Set returns false when the path could not be resolved; only then, and only with
			// SetDirectlyIfNoBinding, is the value written to the dependency property itself.
			// ClearDependencyProperties clears the local value instead when the value is null.
			if (!parsed.Set(value))
			{
				if (value == null && (flags & ParsedBindingFlags.ClearDependencyProperties) != 0)
					obj.ClearValue(property);
				else if ((flags & ParsedBindingFlags.SetDirectlyIfNoBinding) != 0)
					obj.SetValue(property, value);
			}
		}

		public bool IsValid { get { return Property != null && Target != null; } }

		public bool Set(object value)
		{
			if (!IsValid)
				return false;
			var element = Target as FrameworkElement;
			if (element != null)
			{
				// When the target is an element that has a dependency property of the same name,
				// the value goes through that property's own binding instead of a plain reflection
				// set.
				foreach (PropertyDescriptor prop in TypeDescriptor.GetProperties(element, new Attribute[] { new PropertyFilterAttribute(PropertyFilterOptions.All) }))
				{
					if (prop.Name == Property.Name)
					{
						var dep = DependencyPropertyDescriptor.FromProperty(prop);
						if (dep != null)
						{
							UpdateSource(element, dep.DependencyProperty, value);
							return true;
						}
					}
				}
			}
			// If the value's type declares a TypeConverter, that converter is created by type name
			// and turns the value into the property's type before it is assigned.
			var converterAttribute = (value?.GetType()?.GetCustomAttributes(typeof(TypeConverterAttribute), false)?.FirstOrDefault()) as TypeConverterAttribute;
			if (converterAttribute != null)
			{
				var converter = Activator.CreateInstance(Type.GetType(converterAttribute.ConverterTypeName)) as TypeConverter;
				if (converter == null)
					throw new Exception("Failed to create a type converter for " + converterAttribute.ConverterTypeName);

				value = converter.ConvertTo(value, Property.PropertyType);
			}
			Property.SetValue(Target, value, null);
			return true;
		}
	}
}
