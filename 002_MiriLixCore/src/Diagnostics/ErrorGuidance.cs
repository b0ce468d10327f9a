/*
 * Describes one user-facing error with its code, cause, next step and whether retrying helps, and
 * turns its destination into a link label.
 */
using System.IO.Compression;
using System.Text.Json;

namespace MiriLix.Core.Diagnostics;

public sealed record ErrorGuidance(
    string Code,
    string Title,
    string Cause,
    string NextStep,
    bool Retryable,
    ErrorDestination Destination)
{
    /// <summary>
    /// Each named destination gets a fixed Chinese link label; None or any undeclared value yields
    /// an empty string.
    /// </summary>
    public string DestinationLabel => Destination switch
    {
        ErrorDestination.Setup => "前往環境與安裝",
        ErrorDestination.AiSettings => "前往 AI 設定",
        ErrorDestination.Tasks => "前往任務紀錄",
        ErrorDestination.Assets => "前往素材選用",
        ErrorDestination.Shots => "前往分鏡調整",
        ErrorDestination.Backup => "前往備份與資料",
        _ => ""
    };
}

/// <summary>The studio page an error's next step leads to; None shows no link.</summary>
public enum ErrorDestination
{
    None,
    Setup,
    AiSettings,
    Tasks,
    Assets,
    Shots,
    Backup
}
