/*
 * Runs a toolchain command that preprocesses empty input with verbose output, then scans the
 * returned lines into a RawGCCSpecs of include directories, predefined macros and library paths.
 * Include directories are the lines after a line starting with "#include", up to "End of search
 * list."; library paths are read only after that marker.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using CppProjectEngine.Reconstructed;
using Dravidor.ProjectSystems.CodeModel.Reconstructed;

public static class GccSpecsReader
{
    public static RawGCCSpecs ReadRawGccSpecs(CommandInvoker toolchainRunner, string projectLanguage = "c++", string additionalOptions = null) 
    { 
		// A non-null additionalOptions replaces the default arguments entirely, so projectLanguage
		// is then not passed.
		var ret = toolchainRunner(additionalOptions ?? "-x " + projectLanguage + " -dM -v -E - ");
        if (ret == null)
            return null;

		var includeDirectories = new List<string>(); 
		var macros = new List<CodeModelEntry.PreprocessorMacro>();
		var libs = new List<string>(); 
		
        bool foundIncludes = false;
		bool foundLibPath = false;
		
        foreach (var inputLine in ret)
		{
            if (inputLine == null)
                continue;
            
            if (inputLine == "End of search list.")
			{
                // The marker line itself is not stored as a directory, because foundIncludes is
                // cleared before the checks below.
                foundIncludes = false; 
				foundLibPath = true;
			}

            if (inputLine.StartsWith("#include"))
            {   
				foundIncludes = true;
            }
            else if (foundIncludes)
            {  
				var includeDir = " (framework directory)";
                var line = inputLine.Trim();
                
                if (line.EndsWith(includeDir))
                    line = line.Substring(0, line.Length - includeDir.Length);
                
                // For example, "/usr/include/." becomes "/usr/include".
                if (line.EndsWith(@"/."))
                    line = line.Substring(0, line.Length - 2);
                
                includeDirectories.Add(line);
            }
			
			Match m = extrMacros.Match(inputLine);

            if(m.Success) {
                macros.Add(new CodeModelEntry.PreprocessorMacro() { Key = m.Groups[1].ToString(), Value = m.Groups[2].ToString() });
            }
			
			if(foundLibPath && inputLine.StartsWith("LIBRARY_PATH=")) {
				int pos = inputLine.IndexOf('=');
				if(pos > -1) {
					// A semicolon anywhere picks ';' as the separator, otherwise ':' is used; for
					// example, "LIBRARY_PATH=/a:/b" yields "/a" and "/b".
					if(inputLine.IndexOf(';') > -1)
						libs.AddRange(inputLine.Substring(pos+1).Split(';'));
					else
						libs.AddRange(inputLine.Substring(pos+1).Split(':'));
				}
			}
        }
		
		return new RawGCCSpecs() { RawIncludeDirs = includeDirectories, PreprocessorMacros = macros, RawLibraryPaths = libs };
    } 
	
	/// <summary>
	/// The value is everything after the first space that follows the name, so a define with no
	/// value does not match.
	/// </summary>
	static Regex extrMacros = new Regex("#define ([a-zA-Z0-9_]+) (.*)$");
    
}
