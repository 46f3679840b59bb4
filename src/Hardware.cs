/*
 * Builds a one-time hardware and OS profile from the registry and WMI. Each probe catches its own
 * errors and falls back to "알 수 없음" (or 0 for RAM), so Scan still returns a filled HardwareInfo
 * when WMI queries fail. WmiFirst handles the single-valued properties, while the RAM and storage
 * probes go through every instance. Scan logs a one-line summary before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

internal sealed class HardwareInfo
{
    public string OsName { get; set; } = "알 수 없음";
    public string OsVersion { get; set; } = "알 수 없음";
    public string CpuName { get; set; } = "알 수 없음";
    public string GpuName { get; set; } = "알 수 없음";
    public double RamTotalGb { get; set; } = 0;
    public string Motherboard { get; set; } = "알 수 없음";
    public string BiosVersion { get; set; } = "알 수 없음";
    public string StorageSummary { get; set; } = "알 수 없음";
    public string AgentVersion { get; set; } = "1.0.0";
}

internal static class HardwareScanner
{
    public static HardwareInfo Scan()
    {
        var info = new HardwareInfo
        {
            OsName = GetOsName(),
            OsVersion = GetOsVersion(),
            CpuName = WmiFirst("Win32_Processor", "Name"),
            GpuName = WmiFirst("Win32_VideoController", "Name"),
            RamTotalGb = GetRamTotalGb(),
            Motherboard = GetMotherboard(),
            BiosVersion = WmiFirst("Win32_BIOS", "SMBIOSBIOSVersion"),
            StorageSummary = GetStorageSummary(),
            AgentVersion = "1.0.0",
        };
        AppLogger.Info($"하드웨어 스캔 완료: {info.CpuName} / {info.GpuName} / RAM {info.RamTotalGb}GB");
        return info;
    }

    private static string GetOsName()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var productName  = key?.GetValue("ProductName")?.ToString() ?? "";
            var displayVer   = key?.GetValue("DisplayVersion")?.ToString() ?? "";
            var buildStr     = key?.GetValue("CurrentBuild")?.ToString() ?? "0";

            // Win11 표기 보정: Win11에서도 ProductName이 'Windows 10 ...'으로 남을 수 있어
            // Build 번호 기준으로 보정.
            int build = int.TryParse(buildStr, out var b) ? b : 0;
            // Build "22631" parses to 22631, which is at least 22000, so "Windows 10 Pro" becomes
            // "Windows 11 Pro". A build string that cannot be parsed becomes 0 and leaves the name
            // unchanged.
            if (build >= 22000)
                productName = productName.Replace("Windows 10", "Windows 11");

            // With DisplayVersion "23H2" the result is "Windows 11 Pro (23H2)". An empty product
            // name falls through to the Environment version string below.
            if (!string.IsNullOrEmpty(productName))
                return displayVer.Length > 0 ? $"{productName} ({displayVer})" : productName;
        }
        catch { }

        return $"Windows {Environment.OSVersion.Version}";
    }

    private static string GetOsVersion() => Environment.OSVersion.Version.ToString();

    private static double GetRamTotalGb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
            ulong sum = 0;
            foreach (ManagementObject mo in searcher.Get())
                sum += (mo["Capacity"] as ulong?) ?? 0;
            // The byte total across all modules is converted to GiB and rounded to one decimal;
            // for example, two 8 GiB modules (17179869184 bytes) give 16.
            return Math.Round(sum / (1024.0 * 1024.0 * 1024.0), 1);
        }
        catch { return 0; }
    }

    private static string GetMotherboard()
    {
        var mfr = WmiFirst("Win32_BaseBoard", "Manufacturer");
        var product = WmiFirst("Win32_BaseBoard", "Product");
        // When both lookups fail the placeholder appears once; when only one fails, the
        // placeholder sits next to the other value.
        if (mfr == "알 수 없음" && product == "알 수 없음") return "알 수 없음";
        return $"{mfr} {product}".Trim();
    }

    private static string GetStorageSummary()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Model, Size FROM Win32_DiskDrive");
            var parts = new List<string>();
            foreach (ManagementObject mo in searcher.Get())
            {
                var model = mo["Model"]?.ToString() ?? "Drive";
                // Size is rounded to whole GiB, so a 500107862016-byte drive shows as "466GB". A
                // missing size shows as 0GB.
                var sizeGb = (int)Math.Round(((mo["Size"] as ulong?) ?? 0) / (1024.0 * 1024.0 * 1024.0));
                parts.Add($"{model} ({sizeGb}GB)");
            }
            return parts.Count > 0 ? string.Join(" / ", parts) : "알 수 없음";
        }
        catch { return "알 수 없음"; }
    }

    /// <summary>
    /// Returns the first instance whose property is non-empty after trimming and skips blank ones.
    /// A query error is logged as a warning and, like finding no value, returns the placeholder.
    /// </summary>
    private static string WmiFirst(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            foreach (ManagementObject mo in searcher.Get())
            {
                var val = mo[property]?.ToString()?.Trim();
                if (!string.IsNullOrEmpty(val)) return val;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"WMI {wmiClass}.{property}: {ex.Message}");
        }
        return "알 수 없음";
    }
}
