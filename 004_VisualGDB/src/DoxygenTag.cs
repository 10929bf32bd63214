/*
 * Maps Doxygen keywords, matched case-insensitively, to single shared descriptor instances. Their
 * TagFlags steer DocComment2: Inline or Block lets a tag start a line, Block turns that line into
 * a meta tag, and RestOfLine or HasArgument choose how the argument is read. CodeTag2 entries
 * toggle code blocks, and TagWithContent subclasses such as RefTag write their argument when
 * emitted.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;

public class DoxygenTag
{
	private readonly TagFlags m_data;

	private DoxygenTag(TagFlags data)
	{
		m_data = data;
	}

	private static Dictionary<string, DoxygenTag> s_Tags = new Dictionary<string, DoxygenTag>(System.StringComparer.InvariantCultureIgnoreCase)
	{
		{
			"brief",
			new BriefTag()
		},
		{
			"details",
			new DetailsTag()
		},
		{
			"short",
			new BriefTag()
		},
		{
			"param",
			new ParamTag()
		},
		{
			"tparam",
			new ParamTag()
		},
		{
			"retval",
			new ReturnTag()
		},
		{
			"return",
			new ReturnTag()
		},
		{
			"returns",
			new ReturnTag()
		},
		{
			"note",
			new NoteTag()
		},
		{
			"ref",
			new RefTag()
		},
		{
			"defgroup",
			new DefGroupTag()
		},
		{
			"addtogroup",
			new GroupTag()
		},
		{
			"ingroup",
			new GroupTag()
		},
		{
			"rmtoll",
			new RmtollTag()
		},
		{
			"code",
			new CodeTag2(true)
		},
		{
			"endcode",
			new CodeTag2(false)
		},
		{
			"{",
			new GroupBlockTag(true)
		},
		{
			"}",
			new GroupBlockTag(false)
		}
	};

	public static DoxygenTag Find(string keyword)
	{
		// A null keyword is looked up as an empty string.
		return DataExtensions.GetOrDefault(s_Tags, keyword ?? "");
	}

	public bool HasFlags(TagFlags flags)
	{
		// True when any one of the given bits is set, not all of them. ParamTag therefore passes a
		// check for Inline or Block.
		return (m_data & flags) != 0;
	}

	public class BriefTag : DoxygenTag
	{
		public const string Keyword = "brief";

		public BriefTag()
			: base(TagFlags.Inline)
		{
		}
	}

	public class RmtollTag : DoxygenTag
	{
		public RmtollTag() : base(TagFlags.Block | TagFlags.RestOfLine)
		{
		}
	}

	public class DetailsTag : DoxygenTag
	{
		public const string Keyword = "details";

		public DetailsTag()
			: base(TagFlags.Inline)
		{
		}
	}

	public class ParamTag : DoxygenTag
	{
		public ParamTag()
			: base(TagFlags.HasArgument | TagFlags.Inline)
		{
		}
	}

	public class DefGroupTag : DoxygenTag
	{
		public DefGroupTag()
			: base(TagFlags.Block | TagFlags.RestOfLine)
		{
		}
	}

	public class GroupTag : DoxygenTag
	{
		public GroupTag()
			: base(TagFlags.HasArgument | TagFlags.Block)
		{
		}
	}

	public class NamedSectionTag : DoxygenTag
	{
		public readonly string Title;

		public NamedSectionTag(string description)
			: base(TagFlags.Inline)
		{
			Title = description;
		}
	}

	public class TagWithContent : DoxygenTag
	{
		public TagWithContent(TagFlags flags)
			: base(flags)
		{
		}

		public virtual void Apply(CommentBuffer writer, string param)
		{
		}
	}

	public class RefTag : TagWithContent
	{
		public RefTag()
			: base(TagFlags.HasArgument)
		{
		}

		/// <summary>
		/// Writes the reference argument as plain text, and nothing when it is null or empty.
		/// </summary>
		public override void Apply(CommentBuffer writer, string param)
		{
			if (!string.IsNullOrEmpty(param))
				writer.WriteText(param);
		}
	}

	public class ReturnTag : NamedSectionTag
	{
		public ReturnTag()
			: base("Return value")
		{
		}
	}

	public class CodeTag2 : DoxygenTag
	{
		public readonly bool IsStart;

		public CodeTag2(bool start)
			: base(TagFlags.None)
		{
			IsStart = start;
		}
	}

	public class NoteTag : NamedSectionTag
	{
		public NoteTag() : base("Notes") {}
	}

	public class GroupBlockTag : DoxygenTag
	{
		private readonly bool m_Start;

		public GroupBlockTag(bool start)
			: base(TagFlags.Inline)
		{
			m_Start = start;
		}

		public bool IsOpening
		{
			get { return m_Start; }
		}
	}

	[Flags]
	public enum TagFlags
	{
		None = 0,
		HasArgument = 0x01,
		Inline = 0x02,
		Block = 0x04,
		RestOfLine = 0x08
	}
}
