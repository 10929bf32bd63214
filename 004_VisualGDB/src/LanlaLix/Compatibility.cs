/*
 * Defines the data of a profiling call tree, where each node carries a resolved code address, a
 * node kind, inclusive and exclusive sample counts and times, and a stable ID, and hands out its
 * children on request.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows;
using Dravidor;
using System.Collections.Immutable;
using System.Windows.Threading;
using System.Media;
using System.Collections;
using EnvDTE;
using System.Runtime.Serialization.Json;
using System.Collections.Concurrent;
using VendorSDKManager;
using BSPEngine;
using System.ServiceProcess;
using System.Diagnostics.Eventing.Reader;
using MeldeTia;


namespace LanlaLix
{
	public struct AddressInfo
	{
		public UInt64 Address;
		public string SourceFile;
		public string FunctionName;
		public UInt64 FunctionAddr;
		public int LineNumber;
	}

	public enum CallTreeNodeType
	{
		Function,
		Line,
		InterruptHandler,
		PseudoEntry,
		RelationsEntry,
	}

	public interface ICallTreeNode
	{
		string UniqueID { get; }
		AddressInfo Info { get; }
		CallTreeNodeType Type { get; }
		int InclusiveSamples { get; }
		int ExclusiveSamples { get; }
		long InclusiveTime { get; }
		long ExclusiveTime { get; }
		/// <summary>
		/// Lets a caller test for children without enumerating GetChildren.
		/// </summary>
		bool HasChildren { get; }

		IEnumerable<ICallTreeNode> GetChildren();
	}
}
