/*
 * Removes the HKCU registry tree under LegacyKeyPath if it exists and reports whether a removal
 * happened; every error is reported as false.
 */
namespace BatchPrintCN;

using Microsoft.Win32;

/// <summary>
/// 既往版本写的 HKCU\Software\PrintPile 旧键的清理：
/// 找得到就整棵删掉，找不到什么也不做；出错一律当作没清。
/// </summary>
internal static class LegacyCleanup
{
    internal const string LegacyKeyPath = @"Software\PrintPile";

    internal static bool Run()
    {
        try
        {
            if (!LegacyKeyExists()) return false;
            // Run returns true only when the key was found and the delete did not throw.
            Registry.CurrentUser.DeleteSubKeyTree(LegacyKeyPath, throwOnMissingSubKey: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static bool LegacyKeyExists()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(LegacyKeyPath);
            return key != null;
        }
        catch
        {
            return false;
        }
    }
}
