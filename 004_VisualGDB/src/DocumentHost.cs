using System.Collections.Generic;

/// <summary>
/// A node of the program's object tree. Each node has a name, the node that owns it and the tree
/// it belongs to; the services created under it are kept by name in Services.
/// </summary>
public class DocumentHost
{
	public DocumentHost(ObjectTree parentOS, DocumentHost owner, string name)
	{
		ParentOS = parentOS;
		Owner = owner;
		Name = name;
	}

	public string Name { get; }

	public DocumentHost Owner { get; }

	public ObjectTree ParentOS { get; }

	public ServiceTable Services { get; } = new ServiceTable();

	/// <summary>
	/// "owner/child/grandchild", the node's place in the tree as log messages show it.
	/// </summary>
	public string Path => Owner == null ? Name : Owner.Path + "/" + Name;

	/// <summary>
	/// Returns the service of this name under this node, creating it the first time. A new
	/// service is based on <paramref name="inherited"/>, the service of the same name one level
	/// up (null when there is none).
	/// </summary>
	public ServiceContainer CreateService(string name, ServiceContainer inherited)
	{
		lock (Services)
		{
			var existing = Services.Find(name);
			if (existing != null)
				return existing;
			var service = new ServiceContainer(this, name, inherited);
			Services.Add(service);
			return service;
		}
	}

	public override string ToString() => Path;

	public class ServiceTable
	{
		readonly Dictionary<string, ServiceContainer> _Services = new Dictionary<string, ServiceContainer>();

		/// <summary>
		/// Null when no service of this name was created under the node.
		/// </summary>
		public ServiceContainer Find(string name)
		{
			lock (_Services)
				return _Services.TryGetValue(name, out var service) ? service : null;
		}

		internal void Add(ServiceContainer service)
		{
			lock (_Services)
				_Services[service.Name] = service;
		}

		/// <summary>
		/// Only the service itself is removed, not a newer one made under the same name.
		/// </summary>
		internal void Remove(ServiceContainer service)
		{
			lock (_Services)
			{
				if (_Services.TryGetValue(service.Name, out var existing) && existing == service)
					_Services.Remove(service.Name);
			}
		}
	}
}
