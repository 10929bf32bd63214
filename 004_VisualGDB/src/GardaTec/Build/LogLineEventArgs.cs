/*
 * Event arguments for actions taken from a build log line. Handlers tell requests apart by
 * subclass: run or dump a command line, go to an attached build message, or go to a log source
 * location.
 */
using Dravidor.GUI.Portable.Abstractions;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using GardaTec;
using GardaTec.Build;
using ZalmeZa.Building;
using ZalmeZa.Commands;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

namespace GardaTec.Build
{
    /// <summary>
    /// Abstract, so every instance is one of the nested request types.
    /// </summary>
    public abstract class LogLineEventArgs : EventArgs
    {
        public class HandleCommandLine : LogLineEventArgs
        {
            public readonly CommandLineAction Action;
            public readonly CommandLineCommand Command;
            public HandleCommandLine(CommandLineAction action, CommandLineCommand command) { Action = action; Command = command; }
        }

        public class GoToMessage : LogLineEventArgs
        {
            public readonly AttachableBuildMessage Message;
            public GoToMessage(AttachableBuildMessage message) { Message = message; }

        }

        public class GoToLocation : LogLineEventArgs
        {
            public readonly LogSource Location;
            public GoToLocation(LogSource location) { Location = location; }
        }

        /// <summary>
        /// Carried alongside a CommandLineAction in HandleCommandLine to choose between running and
        /// dumping the command.
        /// </summary>
        public enum CommandLineCommand
        {
            Run,
            Dump
        }
    }
}
