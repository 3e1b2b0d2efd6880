namespace MA2Workbench.Models;

/// <summary>网口配置模板，可一键应用到本机网卡。</summary>
public sealed class NetworkProfile
{
    public string Name { get; set; } = "常用配置";
    public string AdapterId { get; set; } = string.Empty;
    public string AdapterName { get; set; } = string.Empty;
    public bool UseDhcp { get; set; }
    public string IPv4 { get; set; } = string.Empty;
    public string SubnetMask { get; set; } = "255.255.255.0";
    public string Gateway { get; set; } = string.Empty;
    public string ConsoleHost { get; set; } = string.Empty;

    /// <summary>
    /// With UseDhcp set, the address and mask are left out even if filled in; otherwise an empty
    /// IPv4 still leaves a blank before the slash.
    /// </summary>
    public string Summary => UseDhcp
        ? $"{AdapterName} · 自动获取（DHCP）"
        : $"{AdapterName} · {IPv4} / {SubnetMask}";
}
