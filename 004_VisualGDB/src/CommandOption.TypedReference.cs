public abstract partial class CommandOption
{
	public partial class ClassReference : CommandOption
	{
		public abstract partial class ReferenceBase
		{
			/// <summary>
			/// Reports itself as an enum option and keeps the type name and argument it was built
			/// with.
			/// </summary>
			public class TypedReference : ReferenceBase
			{
				readonly string typeName;
				readonly string argument;

				public override OptionType Kind
				{
					get { return OptionType.Enum; }
				}

				public TypedReference(string typeName, string argument)
				{
					this.typeName = typeName;
					this.argument = argument;
				}
			}

			public class NamedReference : TypedReference
			{
				readonly string referenceName;
				readonly string description;

				public override OptionType Kind
				{
					get { return OptionType.Bool; }
				}

				/// <summary>
				/// Passes null for the inherited type name and argument. A named reference carries
				/// its own name and description and overrides the kind to Bool.
				/// </summary>
				public NamedReference(string referenceName, string description) : base(null, null)
				{
					this.referenceName = referenceName;
					this.description = description;
				}
			}
		}
	}
}
