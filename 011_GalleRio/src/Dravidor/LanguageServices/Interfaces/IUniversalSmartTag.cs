/*
 * Smart tags expose actions, each with text, an image, an enabled flag and Invoke. Static tags add
 * an initial text span and an event raised on removal.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

namespace Dravidor.LanguageServices.Interfaces
{
	public interface IUniversalSmartTagAction
	{
		void Invoke();
		bool Enabled { get; }
		string Text { get; }
		Image Image { get; }
	}

	public interface IUniversalSmartTag : IDisposable
	{
		bool IsEphemeral { get; }
		IEnumerable<IUniversalSmartTagAction> Actions { get; }
	}

	public interface IStaticSmartTag : IUniversalSmartTag
	{
		int InitialOffset { get; }
		int InitialLength { get; }
		event EventHandler TagRemoved;
	}
}
