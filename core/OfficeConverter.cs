/*
 * Runs an Office-to-PDF conversion in a separate process. Convert looks for the helper executable
 * next to the application, then in a bin subfolder, and starts it with the resolved engine name,
 * the source path and the target path. It then waits up to the timeout. It returns outputPdf only
 * when the child exits with 0 and the file actually exists; every other outcome returns null with
 * a readable reason in error.
 */
namespace BatchPrintCN.Core;

using System;
using System.Diagnostics;
using System.IO;

/// <summary>
/// Office 文档转 PDF 的客户端：转换在程序旁的子进程 PrintPileWorker.exe 里跑，不占界面进程。
/// 成功返回 outputPdf（error 为 null）；失败或超时返回 null，error 说明原因。
/// 子进程参数：PrintPileWorker &lt;com|minipdf&gt; &lt;源文件&gt; &lt;输出PDF&gt;；退出码 0 成功、2 参数不对、1 转换失败（原因写 stderr）。
/// </summary>
internal static class OfficeConverter
{
    /// <summary>
    /// 180,000 ms, which the timeout message shows as 180 seconds.
    /// </summary>
    private const int TimeoutMs = 180_000;

    public static string Convert(string sourcePath, string engine, string outputPdf, out string error)
    {
        error = null;
        string exe = Path.Combine(AppContext.BaseDirectory, "PrintPileWorker.exe");
        if (!File.Exists(exe)) exe = Path.Combine(AppContext.BaseDirectory, "bin", "PrintPileWorker.exe");
        if (!File.Exists(exe))
        {
            error = "找不到转换子进程 PrintPileWorker.exe";
            return null;
        }
        // 子进程的 stderr 是 UTF-8（控制台代码页 936 在未注册 CodePages 时不可用，.NET 退回 UTF-8）
        var psi = new ProcessStartInfo(exe) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardError = true, StandardErrorEncoding = System.Text.Encoding.UTF8 };
        psi.ArgumentList.Add(OfficeComPrinter.ResolveEngine(engine, sourcePath));
        psi.ArgumentList.Add(sourcePath);
        psi.ArgumentList.Add(outputPdf);
        try
        {
            using var p = Process.Start(psi);
            // Stderr is read asynchronously before waiting, so a child that writes a lot to stderr
            // cannot stall on a full pipe while this side waits for it to exit.
            var stderr = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(TimeoutMs))
            {
                // Kill(true) also ends the child's process tree; a failure to kill is ignored and
                // the timeout is still reported.
                try { p.Kill(true); } catch { }
                error = "转换超时（" + TimeoutMs / 1000 + " 秒）：" + Path.GetFileName(sourcePath);
                return null;
            }
            string reason = stderr.Result.Trim();
            if (p.ExitCode == 0 && File.Exists(outputPdf)) return outputPdf;
            error = reason.Length > 0 ? reason : "转换子进程退出码 " + p.ExitCode;
            return null;
        }
        catch (Exception ex)
        {
            error = "转换子进程启动失败：" + ex.Message;
            return null;
        }
    }
}
