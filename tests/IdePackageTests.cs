using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using Xunit;

public class IdePackageTests
{
    [Fact]
    public void TheAddInsStartJoinsTheCoreAndRegistersACommandForEveryPlaceholder()
    {
        // The add-in's constructor stamps the core's b7.a by reflection before it registers anything.
        var stamp = (FieldInfo)typeof(CommandResult).Assembly.GetType("b7", false).GetMember("a", BindingFlags.Static | BindingFlags.NonPublic)[0];
        Assert.Equal(typeof(string), stamp.FieldType);

        // Mono cannot load the add-in (its tool-window fields are WPF), so its command registration
        // is read from the built core: the ids RegisterCommands hands over itself (ldc.i4) and those
        // of the commands it creates (newobj, then the id each constructor hands to its base).
        var ids = new List<int>();
        using (var pe = new PEReader(File.OpenRead(typeof(CommandResult).Assembly.Location)))
        {
            var md = pe.GetMetadataReader();
            IEnumerable<int> Operands(MethodDefinitionHandle method, byte opcode)
            {
                byte[] il = pe.GetMethodBody(md.GetMethodDefinition(method).RelativeVirtualAddress).GetILBytes();
                for (int i = 0; i + 4 < il.Length; i++)
                    if (il[i] == opcode)
                        yield return BitConverter.ToInt32(il, i + 1);
            }

            var register = md.TypeDefinitions.Select(md.GetTypeDefinition).Single(t => md.GetString(t.Name) == "AddIn")
                .GetMethods().Single(m => md.GetString(md.GetMethodDefinition(m).Name) == "RegisterCommands");
            ids.AddRange(Operands(register, 0x20));
            foreach (int token in Operands(register, 0x73).Where(t => t >> 24 == 0x06 && (t & 0xFFFFFF) <= md.MethodDefinitions.Count))
                ids.AddRange(Operands(MetadataTokens.MethodDefinitionHandle(token & 0xFFFFFF), 0x20));
        }

        // Every placeholder of the package that a tier or the Android setup can show is replaced by
        // one of them, and the tracing session, which has no placeholder, is registered too.
        foreach (var entry in CodeCategoryTable.Entries.Where(e => e.Scope != VisibilityScope.f && e.Scope != VisibilityScope.g))
            Assert.Contains((int)(CommandGroup)entry.Command, ids);
        Assert.Contains((int)CommandGroup.cmdidStartTracingSession, ids);
    }

    [Fact]
    public void ThePackageRegistersEveryOptionPage()
    {
        // The IDE shows a page (and DebugIntegration.OpenOptionsPage opens one by its type's GUID)
        // only when the package class registers it.
        var registered = Type.GetType("VisualGDB.VSPackage.VisualGDBPackage, VisualGDBCore").GetCustomAttributesData()
            .Where(a => a.AttributeType == typeof(Microsoft.VisualStudio.Shell.ProvideOptionPageAttribute) || a.AttributeType == typeof(Microsoft.VisualStudio.Shell.ProvideLanguageEditorOptionPageAttribute))
            .Select(a => (Type)a.ConstructorArguments[0].Value).ToList();
        Type[] types;
        try { types = typeof(OptionsDialogPage).Assembly.GetTypes(); }
        catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }

        // (Mono cannot check the types that derive from WPF ones; none of them is a page.)
        var pages = types.Where(t => { try { return !t.IsAbstract && t.IsSubclassOf(typeof(OptionsDialogPage)); } catch (TypeLoadException) { return false; } });
        Assert.Equal(pages.OrderBy(t => t.FullName), registered.OrderBy(t => t.FullName));
    }

    [Fact]
    public void EditorTokensKeepTheirKindTriggersAndColourThroughTheEditor()
    {
        // A CMake command name as the CMake tokenizer reports it: a keyword that starts member
        // completion, coloured with the language's third colourable item.
        var token = new NativeTokenInfo { StartIndex = 0, EndIndex = 13, Type = TokenClass.Keyword, Color = 3, Trigger = CommandStatus.MemberSelect | CommandStatus.MatchBraces, Token = 7 };

        var vsToken = TokenConversions.ToTokenInfo(token);
        Assert.Equal(Microsoft.VisualStudio.Package.TokenType.Keyword, vsToken.Type);
        Assert.Equal(Microsoft.VisualStudio.Package.TokenTriggers.MemberSelect | Microsoft.VisualStudio.Package.TokenTriggers.MatchBraces, vsToken.Trigger);

        var back = TokenConversions.ToNativeToken(vsToken);
        Assert.Equal(TokenClass.Keyword, back.Type);
        Assert.Equal(3u, back.Color);
        Assert.Equal(13, back.EndIndex);
        Assert.Equal(token.Trigger, back.Trigger);
    }

    [Fact]
    public void ParserSeveritiesBecomeTheEditorsSeverities()
    {
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Error, TokenConversions.ToSeverity(ParseSeverity.Error));
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Warning, TokenConversions.ToSeverity(ParseSeverity.Warning));
        // A note has no severity of its own in the editor and is shown as a hint.
        Assert.Equal(Microsoft.VisualStudio.Package.Severity.Hint, TokenConversions.ToSeverity(ParseSeverity.Note));
    }
}
