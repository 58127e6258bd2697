/*
 * Converts Word documents to PDF by running a LibreOffice executable that is located once per
 * process. EnsureProbe fills the shared _soffice path under _lock, and Available and ExePath read
 * it, so the first ToPdf call triggers the probe. Each conversion writes into its own temporary
 * output and profile directories, copies the result to cacheDir/cacheKey.pdf, and removes both
 * temporary directories afterward.
 */
using System.Diagnostics;

namespace Melritia.Infrastructure;

/// <summary>
/// 把 Office 文档（docx/doc）转成 PDF。
/// 依赖本机的 LibreOffice headless（soffice / soffice.exe）。
///
/// 设计约束：
///  · 转换具有「可缓存」性：同一 cacheKey 的 PDF 已存在且不旧于源文件时直接复用；
///  · 失败要静默降级（返回 null），绝不因为单份文档转换报错而抛出异常。
/// </summary>
public static class PdfConverter
{
    static readonly object _lock = new();
    /// <summary>
    /// Volatile so the unlocked first check in EnsureProbe sees the flag only after _soffice has
    /// been written under the lock.
    /// </summary>
    static volatile bool _checked;
    static string? _soffice;

    /// <summary>环境里有没有可用的 LibreOffice。</summary>
    public static bool Available { get { EnsureProbe(); return _soffice != null; } }
    /// <summary>实际找到的可执行路径；不可用时为 null。</summary>
    public static string? ExePath { get { EnsureProbe(); return _soffice; } }

    /// <summary>
    /// 先看环境变量 MELRITIA_SOFFICE 指定的路径；否则逐个候选探测：
    /// 裸命令<b>真的启动一次</b>（带 --version 做最小开销的探测），能正常退出就认定可用；
    /// 带路径的候选只看文件是否存在。结果缓存下来供后续调用复用。
    /// </summary>
    static void EnsureProbe()
    {
        if (_checked) return;
        lock (_lock)
        {
            if (_checked) return;
            // Set only once the probe has finished (finally below), so a failing or slow probe is
            // never repeated and no caller sees the flag before the path; if every candidate fails,
            // Available stays false until restart.
            try
            {
                string? env = Environment.GetEnvironmentVariable("MELRITIA_SOFFICE");
                // An override naming a file that does not exist is ignored, and probing continues
                // with the candidates.
                if (!string.IsNullOrWhiteSpace(env) && File.Exists(env))
                {
                    _soffice = env;   // 运维显式指定时直接采信，不再单独验
                    return;
                }
                string[] candidates =
                {
                    "soffice",                                              // PATH 上的裸命令
                    "soffice.exe",
                    "soffice.com",
                    @"C:\Program Files\LibreOffice\program\soffice.exe",
                    @"C:\Program Files (x86)\LibreOffice\program\soffice.exe",
                    "/usr/bin/soffice",
                    "/usr/lib/libreoffice/program/soffice"
                };
                foreach (string c in candidates)
                {
                    try
                    {
                        // Any slash marks a path candidate, which is checked only for existence. A
                        // bare name counts only if it actually starts and exits with code 0 within
                        // 8 seconds.
                        if (c.Contains('/') || c.Contains('\\'))
                        {
                            if (File.Exists(c)) { _soffice = c; return; }
                        }
                        else
                        {
                            var psi = new ProcessStartInfo(c, "--version")
                            {
                                RedirectStandardOutput = true,
                                RedirectStandardError = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            using var p = Process.Start(psi);
                            if (p != null && p.WaitForExit(8000) && p.ExitCode == 0)
                            { _soffice = c; return; }
                            // Kills the process tree of a probe that timed out or exited with an
                            // error, so a hung launcher does not linger.
                            try { p?.Kill(true); } catch { }
                        }
                    }
                    catch { /* 这个候选不可用，换下一个 */ }
                }
            }
            finally { _checked = true; }   // 探测本身就是开销，不管结果如何都只探一次
        }
    }

    /// <summary>
    /// 把 srcFull（绝对路径）转为 cacheDir 内的 PDF，返回 PDF 绝对路径；失败返回 null。
    /// 同一 cacheKey 命中磁盘缓存（且不旧于源文件）即直接返回。
    /// PDF 输入（扩展名 .pdf）原样返回。
    /// </summary>
    public static string? ToPdf(string srcFull, string cacheDir, string cacheKey)
    {
        try
        {
            // A missing source, or any extension other than .pdf, .docx or .doc, yields null,
            // while a .pdf source is returned as its own path without copying into cacheDir.
            if (!File.Exists(srcFull)) return null;
            string ext = Path.GetExtension(srcFull).ToLowerInvariant();
            if (ext == ".pdf") return srcFull;
            if (ext != ".docx" && ext != ".doc") return null;

            if (!Available || ExePath == null) return null;

            Directory.CreateDirectory(cacheDir);
            string target = Path.Combine(cacheDir, cacheKey + ".pdf");
            // The cache hits when the cached PDF was written at or after the source's write time,
            // so a source edited after the last conversion is converted again and overwrites the
            // target.
            if (File.Exists(target) && File.GetLastWriteTimeUtc(target) >= File.GetLastWriteTimeUtc(srcFull))
                return target;

            // Unique GUID directories keep concurrent conversions from picking up each other's
            // output, since the result is found by listing tmpOut.
            string tmpOut = Path.Combine(Path.GetTempPath(), "rmsyspdf_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmpOut);
            // 强制每次启动独享一份配置目录，避免与其他实例争用用户配置。
            string userInstallDir = Path.Combine(Path.GetTempPath(), "rmsyslo_" + Guid.NewGuid().ToString("N"));
            try
            {
                string[] args =
                {
                    "--headless", "--norestore", "--nolockcheck", "--nodefault", "--nofirststartwizard",
                    $"-env:UserInstallation=file:///{userInstallDir.Replace('\\', '/')}",
                    "--convert-to", "pdf:writer_pdf_Export", "--outdir", tmpOut, srcFull
                };
                var psi = new ProcessStartInfo(ExePath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // ArgumentList passes each entry as its own argument, so paths containing spaces
                // need no manual quoting.
                foreach (string arg in args) psi.ArgumentList.Add(arg);
                using var p = Process.Start(psi);
                if (p == null) return null;
                // Output is drained so a chatty conversion can't stall on a full pipe.
                _ = p.StandardOutput.ReadToEndAsync();
                _ = p.StandardError.ReadToEndAsync();
                // The conversion gets three minutes. On timeout the process tree is killed and
                // null is returned, leaving any existing cached PDF untouched.
                if (!p.WaitForExit(180_000)) { try { p.Kill(true); } catch { } return null; }

                // The first PDF in tmpOut is taken, and output under 1024 bytes is treated as a
                // failed conversion.
                string? produced = Directory.GetFiles(tmpOut, "*.pdf").FirstOrDefault();
                if (produced == null) return null;
                if (new FileInfo(produced).Length < 1024) return null;

                // The file is copied rather than moved because the finally block deletes tmpOut
                // whatever the outcome.
                File.Copy(produced, target, overwrite: true);
                return target;
            }
            finally
            {
                // Deletion errors are swallowed so cleanup cannot turn a successful conversion
                // into null.
                try { if (Directory.Exists(tmpOut)) Directory.Delete(tmpOut, recursive: true); } catch { }
                // 清掉为这次转换专门建的临时配置目录
                try { if (Directory.Exists(userInstallDir)) Directory.Delete(userInstallDir, recursive: true); } catch { }
            }
        }
        catch { return null; }
    }
}
