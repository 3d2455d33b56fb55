// A stand-in, on Linux only, for the Windows kernel's shared time page (KUSER_SHARED_DATA at
// 0x7FFE0000), which src/Shared/Time/SystemTimeEvaluation.cs reads at fixed addresses. On Linux
// nothing is mapped there and that read crashes the process. The tests start this page; src never
// does. It maps one page at 0x7FFE0000 and keeps the fields that reader uses current from this
// machine's clocks:
//   0x7FFE0004  TickCountMultiplier  0x0FA00000 (as Windows sets it for 15.625 ms clock ticks)
//   0x7FFE0014  SystemTime           KSYSTEM_TIME, FILETIME of DateTime.UtcNow (100 ns since 1601 UTC)
//   0x7FFE0320  TickCount            KSYSTEM_TIME, Environment.TickCount64 in 15.625 ms ticks
// KSYSTEM_TIME is { uint LowPart; int High1Time; int High2Time; }. Each is written as Windows
// does: High2Time, then LowPart, then High1Time, so a reader that finds High1Time == High2Time
// did not see a high part from a write still in progress.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace KernelSharedPage
{
    /// <summary>
    /// One handle on the process-wide stand-in page. <see cref="Start"/> may be called any number of
    /// times; the clock thread runs while at least one handle is not disposed.
    /// </summary>
    public sealed class SharedTimePage : IDisposable
    {
        private const long PageAddress = 0x7FFE0000;
        private const int PageSize = 4096;
        private const int TickCountMultiplierOffset = 0x004;
        private const int SystemTimeOffset = 0x014;
        private const int TickCountOffset = 0x320;

        // Windows: TickCountMultiplier = (clock tick in 100 ns) * 2^24 / 10000 = 156250 * 2^24 / 10^4.
        // Reader: ms = TickCount * TickCountMultiplier >> 24 = TickCount * 15.625.
        private const uint TickCountMultiplier = 0x0FA00000;

        private const int ProtRead = 0x1, ProtWrite = 0x2;
        private const int MapPrivate = 0x02, MapAnonymous = 0x20, MapFixedNoReplace = 0x100000;

        private static readonly object s_gate = new();
        private static IntPtr s_page;            // Mapped once, then kept for the life of the process.
        private static int s_users;
        private static Thread? s_thread;
        private static ManualResetEventSlim? s_stop;

        private int _disposed;

        private SharedTimePage()
        {
        }

        /// <summary>
        /// Maps the page (first call in the process only), writes current values and starts the
        /// clock thread if it is not running yet.
        /// </summary>
        /// <exception cref="PlatformNotSupportedException">Not on Linux.</exception>
        /// <exception cref="InvalidOperationException">Something else already uses 0x7FFE0000.</exception>
        public static SharedTimePage Start()
        {
            if (!OperatingSystem.IsLinux())
            {
                throw new PlatformNotSupportedException("SharedTimePage stands in for the Windows shared page on Linux only.");
            }

            lock (s_gate)
            {
                if (s_page == IntPtr.Zero)
                {
                    s_page = Map();
                }

                if (s_users++ == 0)
                {
                    Update(s_page);
                    s_stop = new ManualResetEventSlim(false);
                    s_thread = new Thread(Run) { IsBackground = true, Name = "SharedTimePage clock" };
                    s_thread.Start(s_stop);
                }

                return new SharedTimePage();
            }
        }

        /// <summary>
        /// Stops the clock thread when this is the last undisposed handle. The page itself stays
        /// mapped (with its last values) until the process exits, so a reader never faults, and a
        /// later <see cref="Start"/> reuses it.
        /// </summary>
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }

            lock (s_gate)
            {
                if (--s_users == 0)
                {
                    s_stop!.Set();
                    s_thread!.Join();
                    s_stop.Dispose();
                    s_stop = null;
                    s_thread = null;
                }
            }
        }

        private static IntPtr Map()
        {
            var wanted = (IntPtr)PageAddress;
            var result = mmap(wanted, PageSize, ProtRead | ProtWrite, MapPrivate | MapAnonymous | MapFixedNoReplace, -1, 0);
            if (result == (IntPtr)(-1))
            {
                throw new InvalidOperationException(
                    $"Cannot start SharedTimePage: address 0x{PageAddress:X} is taken (mmap errno {Marshal.GetLastPInvokeError()}).");
            }

            if (result != wanted)
            {
                // Kernels before 4.17 ignore MAP_FIXED_NOREPLACE and map elsewhere when the address is in use.
                munmap(result, PageSize);
                throw new InvalidOperationException(
                    $"Cannot start SharedTimePage: address 0x{PageAddress:X} is taken (mmap returned 0x{(long)result:X}).");
            }

            return result;
        }

        private static void Run(object? state)
        {
            var stop = (ManualResetEventSlim)state!;
            var page = s_page;
            // About 1 ms between updates; Windows updates these fields on each clock interrupt.
            while (!stop.Wait(1))
            {
                Update(page);
            }
        }

        private static unsafe void Update(IntPtr page)
        {
            var p = (byte*)page;
            Volatile.Write(ref *(uint*)(p + TickCountMultiplierOffset), TickCountMultiplier);
            WriteKSystemTime(p + SystemTimeOffset, DateTime.UtcNow.ToFileTimeUtc());
            // Whole 15.625 ms ticks: TickCount64 / 15.625 = TickCount64 * 16 / 250.
            WriteKSystemTime(p + TickCountOffset, Environment.TickCount64 * 16 / 250);
        }

        private static unsafe void WriteKSystemTime(byte* p, long value)
        {
            // Release stores keep this order visible to other threads: High2Time, LowPart, High1Time.
            Volatile.Write(ref *(int*)(p + 8), (int)(value >> 32));
            Volatile.Write(ref *(uint*)p, (uint)value);
            Volatile.Write(ref *(int*)(p + 4), (int)(value >> 32));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern IntPtr mmap(IntPtr addr, nuint length, int prot, int flags, int fd, nint offset);

        [DllImport("libc", SetLastError = true)]
        private static extern int munmap(IntPtr addr, nuint length);
    }
}
