/*
 * Holds one Qemu snapshot's name, description, timestamp, tag and offline flag as public fields of
 * a value type, so copies do not share state.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Windows;
using BSPEngine;
using EnvDTE;
using Microsoft.VisualStudio.Shell.Interop;
using Dravidor;
using VisualGDB.Backend;
using MeldeTia;
using VirtualMachineController;
using VirtualMachineController.Interfaces;
using Microsoft.VisualStudio.Shell.Flavor;
using ZalmeZa.GUI;

namespace VisualGDB.Backend.Qemu
{
	public struct QemuSnapshot
	{
		public string Name;
		public string Description;
		public DateTime Timestamp;
		public string Tag;
		public bool IsOffline;
	}
}
