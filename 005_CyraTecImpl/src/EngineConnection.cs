using System;

/// <summary>
/// One object of the C/C++ engine (the engine itself, a project's translation units, a
/// formatter), created by the factory on first use and again after the transport has lost it.
/// </summary>
public class EngineConnection<T> where T : class
{
	public readonly EngineTransport Transport;
	readonly EngineTransport.ObjectFactory<T> m_Factory;
	readonly bool m_DisposeObject;
	readonly object m_Lock = new object();
	T m_Object;
	bool m_Closed;

	/// <summary>
	/// disposeObject: dispose the object when it is dropped (Reset, Close, or a lost connection).
	/// </summary>
	public EngineConnection(EngineTransport transport, EngineTransport.ObjectFactory<T> factory, bool disposeObject)
	{
		Transport = transport;
		m_Factory = factory;
		m_DisposeObject = disposeObject;
	}

	/// <summary>
	/// ToggleState.On: only call an object that exists already, and return the default value
	/// when there is none. Off: create the object if needed. A call that fails because the
	/// connection was lost is repeated once on a new object when the transport allows it.
	/// </summary>
	public R Invoke<R>(Func<T, R> func, ToggleState existingOnly)
	{
		bool retried = false;
		while (true)
		{
			var obj = GetObject(existingOnly == ToggleState.On);
			if (obj == null)
				return default(R);
			try
			{
				return func(obj);
			}
			catch (Exception ex) when (!retried && Transport.CanRetry(ex))
			{
				Drop(obj);
				retried = true;
			}
		}
	}

	public void Invoke(Action<T> action, ToggleState existingOnly)
	{
		Invoke<int>(obj =>
		{
			action(obj);
			return 0;
		}, existingOnly);
	}

	/// <summary>
	/// Asks the engine object for another object that lives beside it (in the host process when
	/// the engine runs there).
	/// </summary>
	public R CreateRemoteObject<R>(Func<T, R> factory, ToggleState existingOnly) where R : class => Invoke(factory, existingOnly);

	T GetObject(bool existingOnly)
	{
		lock (m_Lock)
		{
			if (m_Object == null && !existingOnly && !m_Closed)
				m_Object = m_Factory();
			return m_Object;
		}
	}

	void Drop(T obj)
	{
		lock (m_Lock)
		{
			if (!ReferenceEquals(m_Object, obj))
				return;
			m_Object = null;
		}
		Transport.Release(obj, m_DisposeObject);
	}

	/// <summary>
	/// Drops the object; the next call that may create one creates a new one.
	/// </summary>
	public void Reset()
	{
		T obj;
		lock (m_Lock)
		{
			obj = m_Object;
			m_Object = null;
		}
		if (obj != null)
			Transport.Release(obj, m_DisposeObject);
	}

	/// <summary>
	/// Drops the object for good: later calls get the default value.
	/// </summary>
	public void Close()
	{
		lock (m_Lock)
			m_Closed = true;
		Reset();
	}
}
