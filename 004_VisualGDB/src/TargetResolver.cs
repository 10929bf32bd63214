/*
 * Turns a target's resolved descriptor groups into property pages whose values load only when a
 * page is about to show. A ResolutionSession ties together the pages from one GetItems call and
 * shares one property set among them, created through CreateSession and recreated when no longer
 * valid. With a supported-types dictionary, only groups named in it become pages and carry that
 * page type; without one, every visible named group is listed.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;

public abstract class TargetResolver<_TargetType, _LocationInfoType>
{
	readonly Dictionary<string, Type> _SupportedTypes;
	protected readonly IResolverContext Context;
	PropertyDescriptorSet _CachedResult;

	protected abstract PropertyDescriptorSet Resolve(ITargetHolder<_TargetType> Target, ComponentEntry Entry, out _LocationInfoType Location);
	protected abstract PropertySet CreateSession(ITargetHolder<_TargetType> Target, ComponentEntry Entry);

	protected TargetResolver(Dictionary<string, Type> SupportedTypes, IResolverContext Context)
	{
		_SupportedTypes = SupportedTypes;
		this.Context = Context;
	}

	public PropertyPageEntry[] GetItems(ITargetHolder<_TargetType> Target, ComponentEntry Entry, out _LocationInfoType Location)
	{
		// Each call opens a new session, so only pages from the same call share a property set.
		return new ResolutionSession(this, Target, Entry).CollectItems(out Location);
	}

	protected PropertyDescriptorSet GetOrBuildResult<TargetType, LocationInfoType>(ITargetHolder<TargetType> Target, ComponentEntry Entry, string[] Keys, string Path, out LocationInfoType Location)
	{
		Location = default(LocationInfoType);
		// With an entry this yields null. Without one, the single cached parse is reused while
		// valid and otherwise rebuilt from the text at Path, with Keys as a set.
		if (Entry != null)
			return null;

		if (_CachedResult?.IsValid != true)
			_CachedResult = new PropertyTreeParser(DataExtensions.ToHashSet(Keys, null), new PassThroughVariableResolver(), false).ParseText(Context.ReadText(Path));
		return _CachedResult;
	}

	class ResolutionSession
	{
		TargetResolver<_TargetType, _LocationInfoType> _Resolver;
		ITargetHolder<_TargetType> _Target;
		readonly ComponentEntry _Entry;
		PropertySet _Properties;

		public ResolutionSession(TargetResolver<_TargetType, _LocationInfoType> Resolver, ITargetHolder<_TargetType> Target, ComponentEntry Entry)
		{
			_Resolver = Resolver;
			_Target = Target;
			_Entry = Entry;
		}

		void ReleaseProperties()
		{
			_Properties?.Release();
		}

		public IDisposable BeginCommitScope()
		{
			return _Properties?.CreateCommitScope();
		}

		VariableModel.ParsedValue[] GetValues(PropertyGroupDefinition Group)
		{
			return GetProperties()?.FindGroup(Group.Name)?.Values;
		}

		PropertySet GetProperties()
		{
			// The property set is created on first use and recreated once it stops reporting
			// valid.
			if (_Properties?.IsValid() != true)
				_Properties = _Resolver.CreateSession(_Target, _Entry);
			return _Properties;
		}

		public PropertyPageEntry[] CollectItems(out _LocationInfoType Location)
		{
			PropertyDescriptorSet result = _Resolver.Resolve(_Target, _Entry, out Location);
			if (result == null)
				return new PropertyPageEntry[0];

			_Resolver.Context.AddDependency(result.Dependencies);
			var items = new List<PropertyPageEntry>();
			foreach (PropertyGroupDefinition group in result.Groups)
			{
				if (group.Name != null && group.IsVisible)
				{
					if (_Resolver._SupportedTypes == null)
						items.Add(new PropertyPageEntry { Page = new DeferredItem(this, group), Title = group.Name });
					else if (_Resolver._SupportedTypes.TryGetValue(group.Name, out Type type))
						items.Add(new PropertyPageEntry { PageType = type, Page = new DeferredItem(this, group), Title = group.Name });
				}
			}
			return items.ToArray();
		}

		class DeferredItem : IPropertyListProvider, IPreLoadable, ICommitScopeFactory
		{
			ResolutionSession _Session;
			PropertyGroupDefinition _Group;

			public DeferredItem(ResolutionSession Session, PropertyGroupDefinition Group)
			{
				_Session = Session;
				_Group = Group;
			}

			public VariableModel.ParsedValue[] Options { get; private set; }

			public void BeforeLoad()
			{
				// Values are copied out and the shared set released at once; a later page load
				// gets a set through GetProperties again if the released one no longer reports
				// valid.
				Options = _Session.GetValues(_Group);
				_Session.ReleaseProperties();
			}

			public IDisposable CreateCommitScope()
			{
				return _Session?.BeginCommitScope();
			}
		}
	}
}
