/*
 * Declares an internal single-method contract that builds a code-sense settings store from a
 * project descriptor, local source files and a profile.
 */
using CppProjectEngine;
using CppProjectEngine.Interfaces;
using ZalmeZa;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Bufferization.Stateless;

interface CodeDbEngineFactory
{
    ICodeSenseSettingsStore CreateCodeSense(ProjectDescriptor debugProject, LocalSourceFiles interopInfo, CodeSenseProfile profile);
}
