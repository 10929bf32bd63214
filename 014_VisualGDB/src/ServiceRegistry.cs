/*
 * Holds one service object per type and calls subscribers whenever a service of their type is
 * registered. FromTextLines finds or creates a single registry in a text buffer's property
 * collection, reached only through reflection. Code that holds the same buffer therefore shares
 * one registry.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Collections.Generic;
using MeldeTia.Tools;
using Microsoft.VisualStudio.TextManager.Interop;

public class ServiceRegistry
{
    /// <summary>
    /// Keyed by the generic argument, not the runtime type. After RegisterService&lt;IFoo&gt;(x),
    /// GetService&lt;IFoo&gt;() finds x, but GetService for x's concrete class does not.
    /// </summary>
    readonly Dictionary<Type, object> _Properties = new Dictionary<Type, object>();
    readonly Dictionary<Type, List<Delegate>> _SubscribedHandlers = new Dictionary<Type, List<Delegate>>();

    public delegate void ServiceHandler<_Service>(_Service service);

    /// <summary>
    /// Replaces any earlier service of the same type and then calls every handler subscribed for
    /// that type. Registering again notifies the handlers again.
    /// </summary>
    public void RegisterService<_Ty>(_Ty service) where _Ty : class
    {
        _Properties[typeof(_Ty)] = service;
        foreach (Delegate handler in _SubscribedHandlers.GetOrDefault(typeof(_Ty)).EnsureNotNull())
            handler.DynamicInvoke(service);
    }

    public _Ty GetService<_Ty>() where _Ty : class
    {
        return _Properties.GetOrDefault(typeof(_Ty)) as _Ty;
    }

    /// <summary>
    /// With invokeForCurrent, the handler runs at once with whatever GetService returns now, even
    /// before any registration. It then runs again on each later RegisterService of that type.
    /// </summary>
    public void Subscribe<_Ty>(ServiceHandler<_Ty> handler, bool invokeForCurrent = true) where _Ty : class
    {
        _SubscribedHandlers.GetOrInsertNew(typeof(_Ty)).Add(handler);
        if (invokeForCurrent)
            handler(GetService<_Ty>());
    }

    public static ServiceRegistry FromTextLines(IVsTextLines obj)
    {
        if (!(obj is IVsUserData data))
            return null;

        //Do not add an explicit reference to PropertyStore, since we do not want to load it if it's not already used.
        Guid UnusedGuid = new Guid("be120c41-d969-42a4-a4dd-912665a5bf13");
        data.GetData(ref UnusedGuid, out object dispObject);
        if (dispObject == null)
            return null;

        // A failure anywhere in the reflection below is swallowed, and whatever Result holds at
        // that point is returned.
        ServiceRegistry Result = null;
        try
        {
            var properties = dispObject.GetType().GetProperty("Properties").GetValue(dispObject, new object[0]);

            // Only the first non-generic GetProperty is tried. The loop stops after it whether the
            // lookup returns a registry or throws.
            foreach (var m in properties.GetType().GetMethods())
            {
                if (m.IsGenericMethod)
                    continue;

                if (m.Name != "GetProperty")
                    continue;

                try { Result = m.Invoke(properties, new object[] { typeof(ServiceRegistry) }) as ServiceRegistry; break; }
                catch { break; }
            }


            foreach (var m in properties.GetType().GetMethods())
            {
                if (m.IsGenericMethod)
                    continue;

                if (m.Name != "AddProperty")
                    continue;

                // A new registry is created and stored under the ServiceRegistry type only when
                // the lookup above found none.
                if (Result != null)
                    break;
                Result = new ServiceRegistry();
                m.Invoke(properties, new object[] { typeof(ServiceRegistry), Result });
                break;
            }
        }
        catch { }
        return Result;
    }
}
