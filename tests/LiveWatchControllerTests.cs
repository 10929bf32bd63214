/*
 * Feeds LiveWatchController a fake engine that serves as its own symbol parser and memory manager.
 * The test adds variables by name and by address, then checks that values are formatted by type
 * and reread on Refresh.
 */
using System;
using System.Collections.Generic;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDBExtensibility.LiveWatch;
using Xunit;

/// <summary>
/// The Live Watch window's variables (LiveWatchController): read from the target's memory through
/// the session's live watch engine and formatted by type.
/// </summary>
public class LiveWatchControllerTests
{
    class Variable : IPinnedVariable
    {
        public string UserFriendlyName => "counter";
        public ulong Address => 0x20000010;
        public int Size => 4;
        public PinnedVariableType Type => PinnedVariableType.Scalar;
        public IPinnedVariable[] LookupChildren(ulong address) => new IPinnedVariable[0];
        public IPinnedVariable LookupSpecificChild(string name, ulong address = 0, bool throwIfNotFound = false) => null;
    }

    class Engine : ILiveWatchEngine, ILiveSymbolParser, ILiveMemoryManager
    {
        public readonly Dictionary<ulong, byte[]> Memory = new Dictionary<ulong, byte[]>();
        public ILiveSymbolParser Symbols => this;
        ILiveMemoryManager ILiveWatchEngine.Memory => this;
        public IPinnedVariable LookupVariable(string name) => name == "counter" ? new Variable() : null;
        public IPinnedVariableType LookupType(string name) => null;
        /// <summary>
        /// Memory is keyed by exact start address, so a read must use the variable's own address;
        /// any other address throws.
        /// </summary>
        public LiveVariableValue ReadMemory(ulong address, int size) => new LiveVariableValue(DateTime.Now, Memory[address]);
    }

    [Fact]
    public void VariablesAreReadFromTheTargetAndFollowItsMemory()
    {
        var engine = new Engine();
        // Stores -5 as the 4 bytes of an int, the size that counter declares.
        engine.Memory[0x20000010] = BitConverter.GetBytes(-5);
        engine.Memory[0x20000020] = BitConverter.GetBytes(1.5f);
        var controller = new LiveWatchController();
        controller.Initialize(engine);

        var byName = controller.AddLiveVariable("counter");
        // Added by address with an explicit Float32 type, since LookupVariable finds no symbol
        // named ratio.
        var byAddress = controller.AddLiveVariable("ratio", "ratio", 0x20000020, ScalarVariableType.Float32);
        Assert.Equal("-5", byName.Value);
        Assert.Equal("1.5", byAddress.Value);
        // An unknown name still yields a variable, and its value reports the error.
        Assert.Contains("No global variable", controller.AddLiveVariable("missing").Value);

        // Only the stored bytes change; Refresh rereads them.
        engine.Memory[0x20000010] = BitConverter.GetBytes(7);
        controller.Refresh();
        Assert.Equal("7", byName.Value);
    }
}
