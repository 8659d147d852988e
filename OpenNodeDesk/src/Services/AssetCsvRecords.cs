using OpenNodeDesk.Models;

namespace OpenNodeDesk.Services;

/// <summary>CSV 导入结果。</summary>
public sealed record CsvImportResult
{
    /// <summary>成功解析的资产列表。</summary>
    public List<ServerAsset> Assets { get; init; } = [];

    /// <summary>解析失败的行数及错误信息。</summary>
    public List<CsvImportError> Errors { get; init; } = [];
}

/// <summary>CSV 解析失败记录。</summary>
public sealed record CsvImportError
{
    /// <summary>出错行号。</summary>
    public int LineNumber { get; init; }

    /// <summary>出错内容。</summary>
    public string LineContent { get; init; } = "";

    /// <summary>错误描述。</summary>
    public string Message { get; init; } = "";
}

/// <summary>
/// 资产 CSV 导入导出选项。
/// CSV 交换格式支持资产树路径、账号、口令和密钥路径。
/// </summary>
public sealed record ExportFieldSelection
{
    /// <summary>是否导出资产树路径。</summary>
    public bool Group { get; init; } = true;

    /// <summary>是否导出节点显示名。</summary>
    public bool Name { get; init; } = true;

    /// <summary>是否导出 IP/主机与端口合并字段。</summary>
    public bool IpPort { get; init; } = true;

    /// <summary>是否导出登录账号。</summary>
    public bool Username { get; init; } = true;

    /// <summary>是否导出登录口令。</summary>
    public bool Password { get; init; }

    /// <summary>是否导出私钥路径。</summary>
    public bool SshKeyPath { get; init; }

    /// <summary>是否导出过期时间。</summary>
    public bool Expires { get; init; } = true;

    /// <summary>是否导出负责人。</summary>
    public bool Owner { get; init; } = true;

    /// <summary>是否导出自定义备注 1。</summary>
    public bool Note1 { get; init; } = true;

    /// <summary>是否导出自定义备注 2。</summary>
    public bool Note2 { get; init; } = true;

    /// <summary>是否导出自定义备注 3。</summary>
    public bool Note3 { get; init; } = true;

    /// <summary>是否导出自定义备注 4。</summary>
    public bool Note4 { get; init; } = true;

    /// <summary>是否导出协议类型。</summary>
    public bool Protocol { get; init; } = true;

    /// <summary>是否导出 SSH 端口。</summary>
    public bool Port { get; init; } = true;
}
