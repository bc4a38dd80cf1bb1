/*
 * Tests the names of the mutex and event that tie a running copy to its executable path, and the
 * probe that reports whether that slot is taken.
 */
using System.IO;

namespace BatchPrintCN.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void Names_follow_the_full_path_ignoring_case()
    {
        string exe = Path.Combine(Path.GetTempPath(), "Tool", "PrintPile.exe");
        string sameUpper = Path.Combine(Path.GetTempPath(), "TOOL", "printpile.EXE");
        string otherDir = Path.Combine(Path.GetTempPath(), "Copy", "PrintPile.exe");

        // The same path in another case maps to one name. Another folder, or the event instead of
        // the mutex, gives a different name.
        Assert.Equal(SingleInstance.MutexNameFor(exe), SingleInstance.MutexNameFor(sameUpper));
        Assert.Equal(SingleInstance.EventNameFor(exe), SingleInstance.EventNameFor(sameUpper));
        Assert.NotEqual(SingleInstance.MutexNameFor(exe), SingleInstance.MutexNameFor(otherDir));
        Assert.NotEqual(SingleInstance.MutexNameFor(exe), SingleInstance.EventNameFor(exe));
    }

    [Fact]
    public void Instance_probe_answers_three_while_held_and_zero_when_free()
    {
        // --instance-probe checks the slot of this very exe, as App.OnStartup takes it.
        try
        {
            // The probe returns 3 while this process holds the slot and 0 after Release. Taking
            // the slot again must then succeed, and finally releases it, so the slot is not left
            // held.
            Assert.True(SingleInstance.TryAcquire(SingleInstance.CurrentExePath));
            Assert.Equal(3, SingleInstance.RunProbe());
            SingleInstance.Release();
            Assert.Equal(0, SingleInstance.RunProbe());
            Assert.True(SingleInstance.TryAcquire(SingleInstance.CurrentExePath));
        }
        finally { SingleInstance.Release(); }
    }
}
