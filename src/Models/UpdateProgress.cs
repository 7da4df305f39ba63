/*
 * One progress report: the phase, the current file, and the bytes and files done so far against
 * their totals.
 */
namespace TorlaVo.Launcher.Models;

public sealed class UpdateProgress
{
    /// <summary>"download", "decrypt", "extract" or "ok".</summary>
    public string Phase { get; set; } = "";
    public string? CurrentFile { get; set; }
    public long BytesReceived { get; set; }
    public long TotalBytes { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
}
