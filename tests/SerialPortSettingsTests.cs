/*
 * Checks that two settings stores opened on one XML file do not overwrite each other's ports. Each
 * store commits a baud rate for a different port, and a third store that reads the file afterwards
 * must see both.
 */
using System;
using System.IO;
using Xunit;

public class SerialPortSettingsTests
{
    [Fact]
    public void SavingKeepsThePortsThatAnotherInstanceSaved()
    {
        // Each run gets a fresh directory under the temp folder, and the finally block deletes
        // that whole directory, not just the file.
        string file = Path.Combine(Path.GetTempPath(), "SerialPortSettingsTests-" + Guid.NewGuid().ToString("N"), "SerialPorts.xml");
        try
        {
            var first = new SettingsStore(file);
            var second = new SettingsStore(file);
            var port1 = first.GetModel("COM1");
            var port2 = second.GetModel("COM2");

            port1.UncommittedBaudRate = "9600";
            port1.CommitBaudRate();
            port2.UncommittedBaudRate = "38400";
            port2.CommitBaudRate();

            var reread = new SettingsStore(file);
            Assert.Equal(9600, reread.GetModel("COM1").AdvancedSettings.BaudRate);
            Assert.Equal(38400, reread.GetModel("COM2").AdvancedSettings.BaudRate);
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(file), true);
        }
    }
}
