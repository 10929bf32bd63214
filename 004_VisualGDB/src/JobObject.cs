/*
 * Wraps a Windows job object so that child processes are grouped and can be killed when the job
 * handle closes. Create builds a JobObject only when Platform2.IsPrimaryPlatform is true and
 * otherwise returns null, so callers must handle a null result. The caller owns the returned
 * object, and disposing it closes the job handle. The constructor creates an unnamed job,
 * optionally adds KillOnJobClose to its extended limits, then assigns each given process through
 * AddProcess.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

public class JobObject : IDisposable
{
    public static IDisposable Create(bool killWhenParentTerminates, params Process[] processes)
    {
        if (Platform2.IsPrimaryPlatform)
            return new JobObject(killWhenParentTerminates, processes);

        return null;
    }

    SafeFileHandle _hJob;

    /// <summary>
    /// Marshaled by reference into the native calls, so field order and sizes must match the native
    /// basic-limit layout.
    /// </summary>
    private struct BasicLimitInformation
    {
        public Int64 PerProcessUserTimeLimit;
        public Int64 PerJobUserTimeLimit;
        public LimitFlags Flags;
        public UIntPtr MinimumWorkingSetSize;
        public UIntPtr MaximumWorkingSetSize;
        public uint ActiveProcessLimit;
        public Int64 Affinity;
        public uint PriorityClass;
        public uint SchedulingClass;
    }

    private struct IoCounters
    {
        public UInt64 ReadOperations;
        public UInt64 WriteOperations;
        public UInt64 OtherOperations;
        public UInt64 ReadTransfers;
        public UInt64 WriteTransfers;
        public UInt64 OtherTransfers;
    }

    /// <summary>
    /// Together with the nested structs this forms the extended-limit buffer; its Marshal.SizeOf is
    /// passed as the length to both the query and the set call.
    /// </summary>
    private struct ExtendedLimitInformation
    {
        public BasicLimitInformation BasicLimits;
        public IoCounters IoInfo;
        public UIntPtr ProcessMemoryLimit;
        public UIntPtr JobMemoryLimit;
        public UIntPtr PeakProcessMemoryUsed;
        public UIntPtr PeakJobMemoryUsed;
    }

    private enum JobObjectInfoClass
    {
        AssociateCompletionPort = 7,
        BasicLimitInformation = 2,
        BasicUiRestrictions = 4,
        EndOfJobTime = 6,
        ExtendedLimit = 9,
        SecurityLimit = 5,
        Group = 11
    }

    [Flags]
    private enum LimitFlags : uint
    {
        WorkingSet = 0x000001,
        ProcessTime = 0x000002,
        JobTime = 0x000004,
        ActiveProcess = 0x000008,
        Affinity = 0x000010,
        PriorityClass = 0x000020,
        PreserveJobTime = 0x000040,
        SchedulingClass = 0x000080,
        ProcessMemory = 0x000100,
        JobMemory = 0x000200,
        DieOnUnhandledException = 0x000400,
        BreakawayOk = 0x000800,
        SilentBreakawayOk = 0x001000,
        KillOnJobClose = 0x002000,
        SubsetAffinity = 0x004000,
        ApplyToAll = 0x010000,
        Ignored = 0x020000,
        Reserved = 0x040000
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateJobObject(IntPtr lpJobAttributes, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(SafeFileHandle handle, IntPtr process);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(SafeFileHandle handle, JobObjectInfoClass informationClass, ref ExtendedLimitInformation extendedLimitInformation, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(SafeFileHandle handle, JobObjectInfoClass informationClass, ref ExtendedLimitInformation extendedLimitInformation, int length, out int retLength);

    private JobObject(bool killProcesses, params Process[] processes)
    {
        _hJob = CreateJobObject(IntPtr.Zero, null);

        if (killProcesses)
        {
            ExtendedLimitInformation limitInfo = new ExtendedLimitInformation();

            // Reads the current extended limits first so that KillOnJobClose is added on top of
            // them. If the query fails, no limit is set and the job will not kill its processes.
            if (QueryInformationJobObject(_hJob, JobObjectInfoClass.ExtendedLimit,
                ref limitInfo, Marshal.SizeOf(limitInfo), out int bytesReturned))
            {
                limitInfo.BasicLimits.Flags |= LimitFlags.KillOnJobClose;
                SetInformationJobObject(_hJob, JobObjectInfoClass.ExtendedLimit,
                    ref limitInfo, Marshal.SizeOf(limitInfo));
            }

        }

        // A null array adds no processes.
        if (processes != null)
            foreach (var p in processes)
                AddProcess(p);
    }

    /// <summary>
    /// Returns the native result, which is false when the process could not be assigned to the job.
    /// </summary>
    public bool AddProcess(Process p)
    {
        return AssignProcessToJobObject(_hJob, p.Handle);
    }

    /// <summary>
    /// Closing the handle ends the job. With KillOnJobClose set, Windows terminates the processes
    /// still in it once no other handles to the job remain.
    /// </summary>
    public void Dispose()
    {
        _hJob.Dispose();
    }
}
