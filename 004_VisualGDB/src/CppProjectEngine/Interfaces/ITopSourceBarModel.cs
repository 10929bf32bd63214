/*
 * Disposable top source bar model that receives periodic update calls.
 */
using MeldeTia.Trees.Presentable;
using System;

namespace CppProjectEngine.Interfaces
{
	public interface ITopSourceBarModel : IDisposable
	{
		void DoPeriodicUpdates();
	}
}
