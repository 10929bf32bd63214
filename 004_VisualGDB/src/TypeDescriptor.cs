public abstract partial class TypeDescriptor
{
	public partial class MemberDescriptor : TypeDescriptor
	{
		public abstract partial class ValueDescriptor
		{
			public class ArgumentDescriptor : ValueDescriptor
			{
				public override DescriptorCategory Category
				{
					get { return DescriptorCategory.c; }
				}

				public ArgumentDescriptor(string first, string second)
				{
					b = first;
					c = second;
				}
			}

			/// <summary>
			/// Differs from ArgumentDescriptor only in Category; both put first in b and second in
			/// c.
			/// </summary>
			public class FieldDescriptor : ValueDescriptor
			{
				public override DescriptorCategory Category
				{
					get { return DescriptorCategory.f; }
				}

				public FieldDescriptor(string first, string second)
				{
					b = first;
					c = second;
				}
			}

			public class PropertyDescriptor : FieldDescriptor
			{
				public override DescriptorCategory Category
				{
					get { return DescriptorCategory.i; }
				}

				/// <summary>
				/// The base constructor first sets b and c to null, and then c is overwritten. The
				/// result is that b stays null, c holds first and a holds second, unlike the parent
				/// class.
				/// </summary>
				public PropertyDescriptor(string first, string second)
					: base(null, null)
				{
					c = first;
					a = second;
				}
			}
		}
	}
}
