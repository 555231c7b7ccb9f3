using System.Diagnostics;
using System.Runtime.InteropServices;

namespace WeComMulti.Core.Native;

public static class NativeMethods
{
    private const int SystemExtendedHandleInformation = 64;
    private const int ObjectNameInformation = 1;
    private const int ObjectTypeInformation = 2;
    private const uint StatusInfoLengthMismatch = 0xC0000004;
    private const uint ProcessDupHandle = 0x0040;
    private const uint DuplicateCloseSource = 0x1;
    private const uint DuplicateSameAccess = 0x2;

    /// <summary>Elevated on Windows, root elsewhere.</summary>
    public static bool IsAdministrator() => Environment.IsPrivilegedProcess;

    /// <summary>
    /// Windows only: closes, inside every running process named processName, the mutex handles whose
    /// object name ends with one of mutexNames, and returns how many were closed. Handles are found
    /// with NtQuerySystemInformation, named with NtQueryObject on a duplicate, and closed with
    /// DuplicateHandle(DUPLICATE_CLOSE_SOURCE); another user's or an elevated process needs admin.
    /// </summary>
    public static int CloseNamedMutexes(string processName, IReadOnlyCollection<string> mutexNames)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var pids = Process.GetProcessesByName(processName).Select(p => { using (p) return p.Id; }).ToHashSet();
        if (pids.Count == 0) return 0;

        var table = QueryHandleTable(out var count);
        var processes = new Dictionary<int, IntPtr>();
        var closed = 0;
        try
        {
            var entrySize = Marshal.SizeOf<SystemHandleEntry>();
            for (long i = 0; i < count; i++)
            {
                var entry = Marshal.PtrToStructure<SystemHandleEntry>(table + 2 * IntPtr.Size + (nint)(i * entrySize));
                var pid = (int)entry.UniqueProcessId;
                if (!pids.Contains(pid)) continue;
                if (!processes.TryGetValue(pid, out var process))
                    processes[pid] = process = OpenProcess(ProcessDupHandle, false, pid);
                if (process == IntPtr.Zero) continue;
                if (!DuplicateHandle(process, entry.HandleValue, GetCurrentProcess(), out var copy, 0, false, DuplicateSameAccess)) continue;
                // The type is asked first: asking the name of some pipe handles never returns.
                var name = QueryObjectString(copy, ObjectTypeInformation) == "Mutant" ? QueryObjectString(copy, ObjectNameInformation) : null;
                CloseHandle(copy);
                if (name is not null && mutexNames.Any(m => name.EndsWith("\\" + m, StringComparison.Ordinal))
                    && DuplicateHandle(process, entry.HandleValue, IntPtr.Zero, out _, 0, false, DuplicateCloseSource))
                    closed++;
            }
        }
        finally
        {
            foreach (var process in processes.Values.Where(p => p != IntPtr.Zero)) CloseHandle(process);
            Marshal.FreeHGlobal(table);
        }
        return closed;
    }

    private static IntPtr QueryHandleTable(out long count)
    {
        var size = 1 << 20;
        while (true)
        {
            var table = Marshal.AllocHGlobal(size);
            var status = NtQuerySystemInformation(SystemExtendedHandleInformation, table, size, out var needed);
            if (status == 0)
            {
                count = Marshal.ReadIntPtr(table);
                return table;
            }
            Marshal.FreeHGlobal(table);
            if (status != StatusInfoLengthMismatch)
                throw new InvalidOperationException($"NtQuerySystemInformation 失败 0x{status:X8}");
            size = Math.Max(size * 2, needed + 0x10000);
        }
    }

    /// <summary>Reads the UNICODE_STRING that both OBJECT_NAME_INFORMATION and OBJECT_TYPE_INFORMATION start with.</summary>
    private static string? QueryObjectString(IntPtr handle, int infoClass)
    {
        const int size = 0x1000;
        var info = Marshal.AllocHGlobal(size);
        try
        {
            if (NtQueryObject(handle, infoClass, info, size, out _) != 0) return null;
            var length = (ushort)Marshal.ReadInt16(info);
            var text = Marshal.ReadIntPtr(info, IntPtr.Size);
            return text == IntPtr.Zero ? null : Marshal.PtrToStringUni(text, length / 2);
        }
        finally
        {
            Marshal.FreeHGlobal(info);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SystemHandleEntry
    {
        public IntPtr Object;
        public IntPtr UniqueProcessId;
        public IntPtr HandleValue;
        public uint GrantedAccess;
        public ushort CreatorBackTraceIndex;
        public ushort ObjectTypeIndex;
        public uint HandleAttributes;
        public uint Reserved;
    }

    [DllImport("ntdll.dll")]
    private static extern uint NtQuerySystemInformation(int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("ntdll.dll")]
    private static extern uint NtQueryObject(IntPtr handle, int infoClass, IntPtr info, int length, out int returnLength);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DuplicateHandle(IntPtr sourceProcess, IntPtr sourceHandle, IntPtr targetProcess, out IntPtr targetHandle, uint access, bool inherit, uint options);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
