/*
 * The manager side of the smart-tag link is notified when a backend attaches, detaches or throws,
 * and can drop a dynamic tag.
 */
using System;

using System.Windows;
using System.Windows.Controls;

namespace Dravidor.LanguageServices.Interfaces
{
	public interface IUniversalSmartTagManager
	{
		void OnBackendAttached(IUniversalSmartTagBackend mgr);
		void OnBackendDetached();
		void OnBackendException(Exception ex);

		void RemoveDynamicTag(IUniversalSmartTag tag);
	}
}
