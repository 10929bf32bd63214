/*
 * Checks how a JSON compilation database is read. An entry's directory and file are joined into
 * one full path. Its command is cut down to the flags a CFLAGSFilters keeps, with `@` response
 * files expanded through a lookup callback. JSON string escapes are decoded. Each test writes the
 * JSON to a temporary file and deletes it in `finally`.
 */
using System.IO;
using System.Linq;
using CppProjectEngine.Settings;
using Xunit;

public class CompileCommandDatabaseTests
{
    [Fact]
    public void CompilerFlagsAreImportedWithResponseFiles()
    {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "[\n  {\n    \"directory\": \"/src\",\n    \"command\": \"gcc -DFOO=1 -I inc -o out.o -c main.c @opts.rsp\",\n    \"file\": \"main.c\"\n  }\n]\n");
        try
        {
            var command = new CompileCommandDatabase(file).Commands.Single();
            Assert.Equal("/src/main.c", command.FullPath);

            var filter = new CFLAGSFilters(null, new[] { "-I" }, new[] { "-D" });
            // The lookup answers only for "/src/opts.rsp", so the test passes only if `@opts.rsp`
            // is looked up under the entry's directory.
            var entry = command.BuildCommandLine(path => path == "/src/opts.rsp" ? "-DBAR -Wall" : null, filter);
            // Only `-I` and `-D` flags are kept, in order, with `-I`'s separate value. `-o out.o`,
            // `-c`, `main.c` and the response file's `-Wall` are dropped.
            Assert.Equal(new[] { "-DFOO=1", "-I", "inc", "-DBAR" }, entry.Arguments);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public void EscapedBackslashesAndQuotesAreDecoded()
    {
        string file = Path.GetTempFileName();
        // The C# escapes yield JSON text with a doubled backslash and `\"`, which should decode to
        // `C:\src` and plain quotes.
        File.WriteAllText(file, "[{ \"directory\": \"C:\\\\src\", \"command\": \"gcc -c main.c -DNAME=\\\"x\\\"\", \"file\": \"main.c\" }]\n");
        try
        {
            var command = new CompileCommandDatabase(file).Commands.Single();
            Assert.Equal("C:\\src", command.Directory);
            Assert.Equal("gcc -c main.c -DNAME=\"x\"", command.Command);
        }
        finally
        {
            File.Delete(file);
        }
    }
}
