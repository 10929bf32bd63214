using System;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// A change of the project that a property page asks for (IProjectChangeRequester): run once by
	/// the project properties against the configuration being edited.
	/// </summary>
	public class OneWayTransform
	{
		readonly Action<TransformContext, ProjectContext, ProjectTransformContext> _Transform;

		public OneWayTransform(Action<TransformContext, ProjectContext, ProjectTransformContext> transform)
		{
			_Transform = transform;
		}

		public void Apply(TransformContext configuration, ProjectContext project, ProjectTransformContext context)
		{
			_Transform(configuration, project, context);
		}
	}
}
