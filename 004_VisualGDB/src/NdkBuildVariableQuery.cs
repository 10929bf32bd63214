using ZalmeZa.Commands;
using System.Collections.Generic;
using System.Text.RegularExpressions;

/// <summary>
/// Asks ndk-build for the value of one of its variables in an Android project folder (ndk-build
/// DUMP_name prints it), with the user's extra ndk-build arguments: the Android wizard's check
/// that it can find the project's compiler (TARGET_CXX).
/// </summary>
internal class NdkBuildVariableQuery
{
    readonly string projectDirectory;
    readonly string extraArguments;

    public NdkBuildVariableQuery(string projectDirectory, string extraArguments)
    {
        this.projectDirectory = projectDirectory;
        this.extraArguments = extraArguments;
    }

    /// <summary>
    /// The last line ndk-build printed for the variable; null when it printed nothing. queried
    /// records each variable asked and whether a value came back; abi (when given) is passed as
    /// APP_ABI; environment and listener go to the ndk-build process.
    /// </summary>
    public string GetVariable(string variable, Dictionary<string, bool> queried, string abi, ModifiedEnvirionment environment, ILineListener listener)
    {
        string arguments = "DUMP_" + variable;
        // The ABI becomes part of the command line, so only plain ABI names are passed on.
        if (!string.IsNullOrEmpty(abi) && Regex.IsMatch(abi, "^[A-Za-z0-9_.-]+$"))
            arguments += " APP_ABI=" + abi;
        if (!string.IsNullOrEmpty(extraArguments))
            arguments += " " + extraArguments;
        List<string> output = new ProcessRunner2(NdkTools.NdkBuildPath, arguments, projectDirectory, environment, listener, true).ReadOutputLines(true, true);
        string value = null;
        if (output != null && output.Count > 0 && output[output.Count - 1] != "")
            value = output[output.Count - 1];
        if (queried != null)
            queried[variable] = value != null;
        return value;
    }
}
