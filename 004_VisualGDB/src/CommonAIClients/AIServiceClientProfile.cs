using System;
using System.Reflection;

namespace CommonAIClients
{
	/// <summary>
	/// How to talk to one kind of AI service (an .aiservice file): its endpoint and headers, where
	/// the parts of a request and of a reply go in their JSON, and how its models are listed. A
	/// profile may build on another one (Inherit names its file, without the extension).
	/// </summary>
	public class AIServiceClientProfile : SharedAIServicePropertyCollection
	{
		public string Inherit;
		public AIServiceClientSummary Summary;
		/// <summary>
		/// Replace the "Authorization: Bearer" header; $$API_KEY$$ in a value stands for the key.
		/// </summary>
		public HeaderField[] HeaderFields;
		public PromptParameters PromptParameters;
		public ReplyParameters ReplyParameters;
		public ModelListParameters ModelList;

		public struct HeaderField
		{
			public string Name;
			public string Value;
		}

		/// <summary>
		/// Whatever this profile leaves unset is taken from the base profile, part by part: for
		/// example, a profile that gives only its endpoint keeps the base's request and reply
		/// formats.
		/// </summary>
		public void ImportBaseProfile(AIServiceClientProfile baseProfile)
		{
			if (baseProfile != null)
				FillUnsetFields(this, baseProfile);
		}

		static object FillUnsetFields(object own, object fallback)
		{
			foreach (var field in own.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				if (field.IsInitOnly)
					continue;
				object value = field.GetValue(own), baseValue = field.GetValue(fallback);
				if (value == null)
					field.SetValue(own, baseValue);
				else if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
					field.SetValue(own, FillUnsetFields(value, baseValue));
			}
			return own;
		}
	}
}
