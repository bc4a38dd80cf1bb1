/*
 * Runs one document conversion as a child process. It accepts exactly three arguments with the
 * engine name "com" or "minipdf", passes the source and output paths to OfficeComPrinter or
 * MiniPdfConverter, and reports the result only through its exit code, with any error text written
 * to stderr.
 */
namespace BatchPrintCN.Worker;

using System;
using BatchPrintCN.Core;
using MiniPdf;

/// <summary>
/// 转换子进程：PrintPileWorker &lt;com|minipdf&gt; &lt;源文件&gt; &lt;输出PDF&gt;。
/// 退出码 0 成功；2 参数不对；1 转换失败（原因写 stderr）。
/// </summary>
internal static class Program
{
    /// <summary>
    /// Office COM automation needs a single-threaded apartment, which STAThread gives the main
    /// thread.
    /// </summary>
    [STAThread]
    internal static int Main(string[] args)
    {
        if (args.Length != 3 || (args[0] != "com" && args[0] != "minipdf"))
        {
            Console.Error.WriteLine("用法：PrintPileWorker <com|minipdf> <源文件> <输出PDF>");
            return 2;
        }
        try
        {
            // Any exception from either engine gives exit code 1, with the engine name and message
            // on stderr.
            if (args[0] == "com") OfficeComPrinter.ConvertToPdf(args[1], args[2]);
            else MiniPdfConverter.Convert(args[1], args[2]);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(args[0] + " 转换失败：" + ex.Message);
            return 1;
        }
    }
}
