/*
 * Declares the base for top source bar models: disposable, with a periodic update hook.
 */
using System;

namespace GalleRio.CppEngine
{
	public interface ITopSourceBarModel : IDisposable
	{
		void DoPeriodicUpdates();
	}
}
