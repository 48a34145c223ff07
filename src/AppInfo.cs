/*
 * Computes the version string once from the assembly's informational version, without build
 * metadata, and falls back to Major.Minor or "0.0"; Label adds a "v" prefix.
 */
using System.Reflection;

namespace PoomsaeIVR;

/// <summary>程序版本信息。</summary>
public static class AppInfo
{
    public static string Version { get; } = ReadVersion();

    public static string Label => "v" + Version;

    private static string ReadVersion()
    {
        var assembly = typeof(AppInfo).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // 去掉构建元数据（“+”之后的部分）
            var plus = informational.IndexOf('+');
            // For example, "1.4.2+abc" gives "1.4.2"; with no '+', or a '+' at index 0, the whole
            // string is kept.
            return plus <= 0 ? informational : informational.Substring(0, plus);
        }

        var version = assembly.GetName().Version;
        return version != null ? $"{version.Major}.{version.Minor}" : "0.0";
    }
}
