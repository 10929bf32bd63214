/*
 * Registry of service objects keyed by type, with callbacks run when a service of a given type is
 * published, stored in a text buffer's property bag. Publish stores the latest instance under its
 * type argument and calls that type's subscribers. Subscribe registers a callback and by default
 * calls it at once with the current value, which can be null. FromTextLines and GetOrCreate find
 * or create the hub in a buffer's properties, FromTextLines doing so through reflection on the
 * object that IVsUserData.GetData returns.
 */
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Reflection;

public class ServiceHub
{
	private readonly Dictionary<Type, List<Delegate>> subscribers = new Dictionary<Type, List<Delegate>>();

	private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

	public void Publish<_Ty>(_Ty service) where _Ty : class
	{
		// Replaces any earlier service of the same type. Keys are the exact type argument, so Get
		// of a base type does not find a service published under a derived type.
		this.services[typeof(_Ty)] = service;
		foreach (Delegate @delegate in this.subscribers.GetOrDefault(typeof(_Ty)).EnsureNotNull<Delegate>())
		{
			@delegate.DynamicInvoke(new object[]
			{
				service
			});
		}
	}

	public _Ty Get<_Ty>() where _Ty : class
	{
		return this.services.GetOrDefault(typeof(_Ty)) as _Ty;
	}

	public void Subscribe<_Ty>(ServiceHub.ServiceCallback<_Ty> callback, bool invokeNow = true) where _Ty : class
	{
		this.subscribers.GetOrInsertNew(typeof(_Ty)).Add(callback);
		if (invokeNow)
		{
			// A callback registered before any Publish receives null here.
			callback(this.Get<_Ty>());
		}
	}

	public static ServiceHub FromTextLines(IVsTextLines textLines)
	{
		IVsUserData vsUserData = textLines as IVsUserData;
		ServiceHub result = null;
		if (vsUserData != null)
		{
			Guid guid = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
			object obj;
			vsUserData.GetData(ref guid, out obj);
			if (obj != null)
			{
				try
				{
					// A property named "Properties" is read, and non-generic methods named
					// GetProperty and AddProperty are found by name. Any exception here is
					// swallowed, and the method returns whatever hub was found or created by then,
					// possibly null.
					object value = obj.GetType().GetProperty("Properties").GetValue(obj, new object[0]);
					foreach (MethodInfo methodInfo in value.GetType().GetMethods())
					{
						if (!methodInfo.IsGenericMethod && methodInfo.Name == "GetProperty")
						{
							try
							{
								result = (methodInfo.Invoke(value, new object[]
								{
									typeof(ServiceHub)
								}) as ServiceHub);
							}
							catch
							{
							}
							// Stops at the first matching method whether or not the call
							// succeeded.
							break;
						}
					}
					foreach (MethodInfo methodInfo2 in value.GetType().GetMethods())
					{
						if (!methodInfo2.IsGenericMethod && methodInfo2.Name == "AddProperty")
						{
							// A new hub is added only when none was found, so repeated calls on
							// the same buffer return one shared hub.
							if (result == null)
							{
								result = new ServiceHub();
								methodInfo2.Invoke(value, new object[]
								{
									typeof(ServiceHub),
									result
								});
							}
							break;
						}
					}
				}
				catch
				{
				}
			}
		}
		return result;
	}

	public static ServiceHub GetOrCreate(ITextView view, Microsoft.VisualStudio.Text.ITextBuffer buffer)
	{
		if (buffer.Properties.ContainsProperty(typeof(ServiceHub)))
		{
			ServiceHub existing = buffer.Properties.GetProperty(typeof(ServiceHub)) as ServiceHub;
			if (existing != null)
			{
				return existing;
			}
			// A stored entry that is not a ServiceHub is replaced by a new hub.
			buffer.Properties.RemoveProperty(typeof(ServiceHub));
		}
		ServiceHub hub = new ServiceHub();
		buffer.Properties.AddProperty(typeof(ServiceHub), hub);
		return hub;
	}

	public delegate void ServiceCallback<_Service>(_Service service);
}
