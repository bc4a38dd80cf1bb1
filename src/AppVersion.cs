/*
 * Reads the version of the executing assembly on every access. Display gives the release label and
 * Full gives all four parts. Both return "" when the version is null or reading it fails.
 */
using System;
using System.Reflection;

namespace BatchPrintCN
{
    /// <summary>
    /// 程序版本解析：读程序集身份里的 AssemblyVersion，零依赖、自包含。
    ///   Display —— 发布文案 vX.Y.Z（Revision 为 0 时不写第四段）；
    ///   Full    —— AssemblyVersion 四段原值（如 1.2.0.0）。
    /// </summary>
    public static class AppVersion
    {
        /// <summary>发布版本文案，见类注释。</summary>
        public static string Display
        {
            get
            {
                try
                {
                    var v = Assembly.GetExecutingAssembly().GetName().Version;
                    if (v == null) return "";
                    if (v.Build <= 0 && v.Revision <= 0) return "v" + v.Major + "." + v.Minor + "." + v.Build;
                    if (v.Revision <= 0) return "v" + v.Major + "." + v.Minor + "." + v.Build;
                    return "v" + v.Major + "." + v.Minor + "." + v.Build + "." + v.Revision;
                }
                catch { return ""; }
            }
        }

        /// <summary>AssemblyVersion 四段原值（诊断信息用）。</summary>
        public static string Full
        {
            get
            {
                try
                {
                    var v = Assembly.GetExecutingAssembly().GetName().Version;
                    return v == null ? "" : v.ToString();
                }
                catch { return ""; }
            }
        }
    }
}
