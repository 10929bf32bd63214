using System;

namespace MeldeTia.Abstractions
{
	/// <summary>
	/// Marks a class as a wizard that can be listed and created by its ID: it implements
	/// InterfaceType and its constructor takes a ConstructionContextType.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
	public abstract class WizardAttributeBase : Attribute
	{
		public readonly string ID;
		public readonly Type ConstructionContextType;
		public readonly Type InterfaceType;

		protected WizardAttributeBase(string id, Type constructionContextType, Type interfaceType)
		{
			ID = id;
			ConstructionContextType = constructionContextType;
			InterfaceType = interfaceType;
		}
	}
}
