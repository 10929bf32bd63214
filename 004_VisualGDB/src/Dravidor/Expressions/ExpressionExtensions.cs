using System;

namespace Dravidor.Expressions
{
	public static class ExpressionExtensions
	{
		/// <summary>
		/// Runs the action on the object and returns the object, so that an object made in an
		/// expression can be finished there: new T { ... }.With(t => ...).
		/// </summary>
		public static T With<T>(this T obj, Action<T> action)
		{
			action(obj);
			return obj;
		}
	}
}
