/*
 * Maps a file name to a list of CoverageReportReader.FileLineList entries.
 */
using System.Collections.Generic;

public interface ICoverageFunctionFinder
{
	List<VisualGDB.Backend.LinuxProfiler.CoverageReportReader.FileLineList> GetFunctionsInPotentiallyMatchingFiles(string fileName);
}
