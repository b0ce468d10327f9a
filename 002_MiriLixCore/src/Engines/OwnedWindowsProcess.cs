using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace MiriLix.Core.Engines;

/// <summary>
/// A process started suspended inside a named job object, so it and every child it spawns belong
/// to the job. The job kills its whole tree when its last handle closes, which also covers a crash
/// of this application.
/// </summary>
internal sealed class OwnedWindowsProcess : IDisposable
{
    private const int ErrorFileNotFound = 2, ErrorAlreadyExists = 183, ErrorMoreData = 234, ErrorInsufficientBuffer = 122;
    private readonly JobHandle job;
    private readonly SafeProcessHandle handle;
    private OwnedWindowsProcess(JobHandle job, SafeProcessHandle handle, int id, DateTime started, StreamReader output, StreamReader error)
        => (this.job, this.handle, Id, Started, Output, Error) = (job, handle, id, started, output, error);
    internal int Id { get; }
    /// <summary>Creation time as the system recorded it, in local time like Process.StartTime.</summary>
    internal DateTime Started { get; }
    internal StreamReader Output { get; }
    internal StreamReader Error { get; }
    internal bool HasExited => WaitForSingleObject(handle, 0) == 0;
    internal int ExitCode => HasExited && GetExitCodeProcess(handle, out var code) ? code
        : throw new InvalidOperationException("Process must exit before requesting information about it.");

    internal static OwnedWindowsProcess Start(string executable, IReadOnlyList<string> arguments, string workingDirectory,
        string jobName, IReadOnlyDictionary<string, string>? environment = null)
    {
        var job = CreateJobObjectW(IntPtr.Zero, jobName);
        if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        // An existing job of the same name means an earlier owned tree is still alive; joining it
        // would mix two runs in one job.
        if (Marshal.GetLastWin32Error() == ErrorAlreadyExists) { job.Dispose(); throw new StudioException("ENGINE_SESSION_CONFLICT", "同名的受管理程序仍在執行。"); }
        SafeFileHandle? inRead = null, inWrite = null, outRead = null, outWrite = null, errRead = null, errWrite = null;
        IntPtr attributes = IntPtr.Zero, handles = IntPtr.Zero, block = IntPtr.Zero;
        SafeProcessHandle? process = null;
        try
        {
            // No breakaway flag is set, so no descendant can leave the job.
            var limits = new JobExtendedLimits { Basic = new JobBasicLimits { LimitFlags = 0x2000 /* KILL_ON_JOB_CLOSE */ } };
            if (!SetInformationJobObject(job, 9, ref limits, Marshal.SizeOf<JobExtendedLimits>())) throw new Win32Exception(Marshal.GetLastWin32Error());
            // stdin is an empty pipe whose writer is closed at once, so the child reads end of file.
            Pipe(out inRead, out inWrite, childReads: true);
            Pipe(out outRead, out outWrite, childReads: false);
            Pipe(out errRead, out errWrite, childReads: false);
            // Only the three child pipe ends are inherited, so a concurrent start elsewhere cannot
            // leak its handles into this tree or hold these pipes open.
            var size = IntPtr.Zero;
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)) { Marshal.FreeHGlobal(attributes); attributes = IntPtr.Zero; throw new Win32Exception(Marshal.GetLastWin32Error()); }
            handles = Marshal.AllocHGlobal(3 * IntPtr.Size);
            Marshal.WriteIntPtr(handles, 0, inRead.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, IntPtr.Size, outWrite.DangerousGetHandle());
            Marshal.WriteIntPtr(handles, 2 * IntPtr.Size, errWrite.DangerousGetHandle());
            if (!UpdateProcThreadAttribute(attributes, 0, 0x20002 /* HANDLE_LIST */, handles, 3 * IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new StartupInfoEx { AttributeList = attributes };
            startup.Info.Size = Marshal.SizeOf<StartupInfoEx>();
            startup.Info.Flags = 0x100; // STARTF_USESTDHANDLES
            startup.Info.StdInput = inRead.DangerousGetHandle();
            startup.Info.StdOutput = outWrite.DangerousGetHandle();
            startup.Info.StdError = errWrite.DangerousGetHandle();
            var commandLine = new StringBuilder();
            foreach (var argument in arguments.Prepend(executable)) { if (commandLine.Length > 0) commandLine.Append(' '); Quote(commandLine, argument); }
            // The given variables are laid over this process's environment, like
            // ProcessStartInfo.Environment.
            if (environment != null) block = Marshal.StringToHGlobalUni(EnvironmentBlock(environment));
            // CREATE_SUSPENDED | CREATE_UNICODE_ENVIRONMENT | EXTENDED_STARTUPINFO_PRESENT | CREATE_NO_WINDOW:
            // the process runs no code until it is inside the job.
            if (!CreateProcessW(executable, commandLine, IntPtr.Zero, IntPtr.Zero, true, 0x4 | 0x400 | 0x80000 | 0x08000000,
                    block, workingDirectory, ref startup, out var info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            process = new SafeProcessHandle(info.Process, true);
            using var thread = new SafeWaitHandle(info.Thread, true);
            if (!AssignProcessToJobObject(job, process))
            {
                var failure = Marshal.GetLastWin32Error();
                TerminateProcess(process, 1);
                throw new Win32Exception(failure);
            }
            if (ResumeThread(thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
            GetProcessTimes(process, out var created, out _, out _, out _);
            var utf8 = new UTF8Encoding(false);
            var owned = new OwnedWindowsProcess(job, process, info.ProcessId, DateTime.FromFileTime(created),
                new StreamReader(new FileStream(outRead, FileAccess.Read, 4096, false), utf8),
                new StreamReader(new FileStream(errRead, FileAccess.Read, 4096, false), utf8));
            outRead = errRead = null;
            return owned;
        }
        catch
        {
            // Closing the job handle kills whatever was already assigned to it.
            process?.Dispose(); job.Dispose(); outRead?.Dispose(); errRead?.Dispose();
            throw;
        }
        finally
        {
            // The child holds its own copies now; the parent keeps only the read ends of stdout
            // and stderr, so those reach end of file when the tree is gone.
            inRead?.Dispose(); inWrite?.Dispose(); outWrite?.Dispose(); errWrite?.Dispose();
            if (attributes != IntPtr.Zero) { DeleteProcThreadAttributeList(attributes); Marshal.FreeHGlobal(attributes); }
            if (handles != IntPtr.Zero) Marshal.FreeHGlobal(handles);
            if (block != IntPtr.Zero) Marshal.FreeHGlobal(block);
        }
    }

    /// <summary>
    /// True when no job of that name exists any more, or it exists with no live process. A job
    /// that cannot be queried counts as not stopped.
    /// </summary>
    internal static bool ConfirmNamedJobStopped(string jobName)
    {
        using var job = OpenJobObjectW(0x0004 /* JOB_OBJECT_QUERY */, false, jobName);
        if (job.IsInvalid) return Marshal.GetLastWin32Error() == ErrorFileNotFound;
        return ActiveProcesses(job) == 0;
    }

    /// <summary>Waits for the started process itself to exit.</summary>
    internal async Task WaitAsync(CancellationToken token)
    {
        if (HasExited) return;
        using var exited = new ExitHandle(handle);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var wait = ThreadPool.RegisterWaitForSingleObject(exited, (_, _) => done.TrySetResult(), null, Timeout.Infinite, true);
        try
        {
            using (token.Register(() => done.TrySetCanceled(token))) await done.Task;
        }
        finally { wait.Unregister(null); }
    }

    /// <summary>
    /// Terminates every process in the job and returns only once the job reports none alive. If
    /// that is not confirmed within 30 s, PROCESS_STOP_UNKNOWN is thrown.
    /// </summary>
    internal async Task StopAsync()
    {
        if (!TerminateJobObject(job, 1)) throw new StudioException("PROCESS_STOP_UNKNOWN", "未能停止受管理程序樹。");
        var clock = Stopwatch.StartNew();
        while (ActiveProcesses(job) != 0)
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new StudioException("PROCESS_STOP_UNKNOWN", "未能確認受管理程序樹已停止。");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// True when something listens on the IPv4 port and every listener there is a process of this
    /// job, so a foreign process on the same port makes it false.
    /// </summary>
    internal bool OwnsListeningPort(int port)
    {
        var owners = new List<int>();
        var size = 0;
        var table = IntPtr.Zero;
        try
        {
            uint result;
            // TCP_TABLE_OWNER_PID_LISTENER over AF_INET; the size grows until the table fits.
            while ((result = GetExtendedTcpTable(table, ref size, false, 2, 3, 0)) == ErrorInsufficientBuffer)
            {
                Marshal.FreeHGlobal(table); table = IntPtr.Zero;
                table = Marshal.AllocHGlobal(size);
            }
            if (result != 0) throw new Win32Exception((int)result);
            var count = Marshal.ReadInt32(table);
            for (var i = 0; i < count; i++)
            {
                // MIB_TCPROW_OWNER_PID: state, local address, local port, remote address, remote
                // port, owning pid; the port sits in network byte order in the low 16 bits.
                var row = 4 + i * 24;
                var raw = Marshal.ReadInt32(table, row + 8);
                if (((raw & 0xFF) << 8 | (raw >> 8) & 0xFF) == port) owners.Add(Marshal.ReadInt32(table, row + 20));
            }
        }
        finally { Marshal.FreeHGlobal(table); }
        if (owners.Count == 0) return false;
        var members = ProcessIds(job);
        return owners.All(members.Contains);
    }

    public void Dispose()
    {
        Output.Dispose(); Error.Dispose(); handle.Dispose();
        // The last job handle closing kills anything still running in the tree.
        job.Dispose();
    }

    private static void Pipe(out SafeFileHandle read, out SafeFileHandle write, bool childReads)
    {
        var security = new SecurityAttributes { Length = Marshal.SizeOf<SecurityAttributes>(), InheritHandle = 1 };
        if (!CreatePipe(out read, out write, ref security, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // The parent's end is never inheritable.
        if (!SetHandleInformation(childReads ? write : read, 1, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static string EnvironmentBlock(IReadOnlyDictionary<string, string> environment)
    {
        // Windows expects the block sorted by name without regard to case, each entry ending in a
        // NUL and the block in one more.
        var variables = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) variables[(string)entry.Key] = (string?)entry.Value ?? "";
        foreach (var (name, value) in environment) variables[name] = value;
        var block = new StringBuilder();
        foreach (var (name, value) in variables) block.Append(name).Append('=').Append(value).Append('\0');
        return block.Append('\0').ToString();
    }

    /// <summary>
    /// Quotes one argument the way the C runtime parses it back: backslashes double only before a
    /// quote or the closing quote.
    /// </summary>
    private static void Quote(StringBuilder line, string argument)
    {
        if (argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"')) { line.Append(argument); return; }
        line.Append('"');
        for (var i = 0; i < argument.Length; i++)
        {
            var slashes = 0;
            while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
            if (i == argument.Length) { line.Append('\\', slashes * 2); break; }
            if (argument[i] == '"') line.Append('\\', slashes * 2 + 1).Append('"');
            else line.Append('\\', slashes).Append(argument[i]);
        }
        line.Append('"');
    }

    private static uint? ActiveProcesses(JobHandle job)
        => QueryInformationJobObject(job, 1, out JobAccounting accounting, Marshal.SizeOf<JobAccounting>(), IntPtr.Zero) ? accounting.ActiveProcesses : null;

    private static HashSet<int> ProcessIds(JobHandle job)
    {
        for (var capacity = 64; ; capacity *= 4)
        {
            var length = 8 + capacity * IntPtr.Size;
            var buffer = Marshal.AllocHGlobal(length);
            try
            {
                // JOBOBJECT_BASIC_PROCESS_ID_LIST: two counts, then the ids as ULONG_PTR.
                if (QueryInformationJobObject(job, 3, buffer, length, IntPtr.Zero))
                    return Enumerable.Range(0, Marshal.ReadInt32(buffer, 4)).Select(i => (int)Marshal.ReadIntPtr(buffer, 8 + i * IntPtr.Size)).ToHashSet();
                var error = Marshal.GetLastWin32Error();
                if (error != ErrorMoreData) throw new Win32Exception(error);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    private sealed class ExitHandle : WaitHandle
    {
        internal ExitHandle(SafeProcessHandle process) => SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), false);
    }

    private sealed class JobHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public JobHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseHandle(handle);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes { public int Length; public IntPtr Descriptor; public int InheritHandle; }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfo
    {
        public int Size; public IntPtr Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size; public IntPtr Reserved2, StdInput, StdOutput, StdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx { public StartupInfo Info; public IntPtr AttributeList; }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }

    [StructLayout(LayoutKind.Sequential)]
    private struct JobBasicLimits
    {
        public long PerProcessUserTimeLimit, PerJobUserTimeLimit; public uint LimitFlags;
        public UIntPtr MinimumWorkingSetSize, MaximumWorkingSetSize; public uint ActiveProcessLimit;
        public UIntPtr Affinity; public uint PriorityClass, SchedulingClass;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JobExtendedLimits
    {
        public JobBasicLimits Basic; public ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemoryLimit, JobMemoryLimit, PeakProcessMemoryUsed, PeakJobMemoryUsed;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct JobAccounting
    {
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern JobHandle CreateJobObjectW(IntPtr attributes, string name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern JobHandle OpenJobObjectW(uint access, bool inherit, string name);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetInformationJobObject(JobHandle job, int infoClass, ref JobExtendedLimits info, int length);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(JobHandle job, int infoClass, out JobAccounting info, int length, IntPtr returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool QueryInformationJobObject(JobHandle job, int infoClass, IntPtr info, int length, IntPtr returned);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool AssignProcessToJobObject(JobHandle job, SafeProcessHandle process);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateJobObject(JobHandle job, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, ref SecurityAttributes security, int size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetHandleInformation(SafeFileHandle handle, uint mask, uint flags);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CreateProcessW(string application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
        bool inheritHandles, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInformation information);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(SafeWaitHandle thread);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetProcessTimes(SafeProcessHandle process, out long creation, out long exit, out long kernel, out long user);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out int exitCode);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(IntPtr table, ref int size, bool order, int family, int tableClass, uint reserved);
}
