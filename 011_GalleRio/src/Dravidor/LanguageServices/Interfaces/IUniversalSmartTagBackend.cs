/*
 * A backend displays smart tags once a manager attaches to it. It then replaces the whole static
 * tag set, or adds, moves, hides and removes dynamic tags placed by FlatSpan offsets.
 */
using System.Collections.Generic;

using System.Windows;

namespace Dravidor.LanguageServices.Interfaces
{
	public interface IUniversalSmartTagBackend
	{
		void AttachProvider(IUniversalSmartTagManager provider);
		void DetachProvider();
		void SetStaticTags(IEnumerable<IStaticSmartTag> tags);
		void RemoveDynamicTag(IUniversalSmartTag tag);
		void AddDynamicTag(IUniversalSmartTag tag, FlatSpan span);
		void UpdateDynamicTag(IUniversalSmartTag tag, FlatSpan newSpan, bool hidden);
	}

	public struct FlatSpan
	{
		public int Start;
		public int Length;
	}

	public interface IUniversalSmartTagBackendClient
	{
		/// <summary>
		/// Clients are told when a backend becomes available.
		/// </summary>
		void OnBackendAvailable(IUniversalSmartTagBackend backend);
	}

}
