/*
 * Keeps converted preview PDFs in a cache folder under the app's temp directory, each named by a
 * hash of the source file's identity. EnsurePdf returns an existing file or has OfficeConverter
 * write one at that path.
 */
namespace BatchPrintCN.Core;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 预览用的转换缓存：tmp\preview\&lt;键&gt;.pdf，键由源文件路径、大小与修改时间算出，文件一改就换键、不复用旧产物。
/// </summary>
public static class PreviewCache
{
    public static string CacheDirectory => Path.Combine(AppPaths.TmpDir, "preview");

    public static string KeyOf(PrintJob job)
    {
        var fi = new FileInfo(job.FilePath);
        string raw = fi.FullName.ToLowerInvariant() + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        // SHA-256 of the lower-cased full path, length and UTC write ticks. The first 12 hash
        // bytes become a 24-character lower-case hex name, so the case of the path does not change
        // the key.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)), 0, 12).ToLowerInvariant();
    }

    /// <summary>缓存里有就直接取，否则经转换子进程转换进缓存。失败返回 null，error 说明原因。</summary>
    public static string EnsurePdf(PrintJob job, string engine, out bool fromCache, out string error)
    {
        fromCache = false;
        error = null;
        try
        {
            string pdf = Path.Combine(CacheDirectory, KeyOf(job) + ".pdf");
            // Only existence is checked; any file already at the key path counts as a hit.
            if (File.Exists(pdf))
            {
                fromCache = true;
                return pdf;
            }
            Directory.CreateDirectory(CacheDirectory);
            return OfficeConverter.Convert(job.FilePath, engine, pdf, out error);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return null;
        }
    }
}
