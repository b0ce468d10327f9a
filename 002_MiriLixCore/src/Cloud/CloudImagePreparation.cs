using System.Diagnostics;

namespace MiriLix.Core.Cloud;

/// <summary>
/// Local FFmpeg conversions done before an OpenAI upload. Each writes a PNG into the attempt
/// directory and returns the asset pointing at it; the approved original is never changed.
/// </summary>
internal static class CloudImagePreparation
{
    /// <summary>
    /// The video reference must be exactly the size the request asks for: "9:16" is 720x1280 and
    /// every other aspect 1280x720, as in CloudAdapter. The image is fitted inside and padded
    /// with black, never cropped.
    /// </summary>
    internal static Task<Asset> ForVideoAsync(Asset image, string aspect, string ffmpegPath, string directory, CancellationToken token)
    {
        var size = aspect == "9:16" ? "720:1280" : "1280:720";
        return RunAsync(image, ffmpegPath, Path.Combine(directory, "video-reference.png"),
            $"scale={size}:force_original_aspect_ratio=decrease,pad={size}:(ow-iw)/2:(oh-ih)/2,setsar=1,format=rgb24", token);
    }

    /// <summary>
    /// The studio mask is opaque black (keep) with white strokes (repaint); the edits API reads
    /// transparency as the area to edit. Alpha becomes 255 minus the luma, so white turns fully
    /// transparent and black stays opaque; the size is unchanged.
    /// </summary>
    internal static Task<Asset> ForMaskAsync(Asset mask, string ffmpegPath, string directory, CancellationToken token) =>
        RunAsync(mask, ffmpegPath, Path.Combine(directory, "mask.png"),
            "format=rgba,negate,colorchannelmixer=aa=0:ar=0.299:ag=0.587:ab=0.114,negate", token);

    private static async Task<Asset> RunAsync(Asset source, string ffmpegPath, string output, string filter, CancellationToken token)
    {
        var start = new ProcessStartInfo(ffmpegPath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // -y: a queued task that re-enters GenerateAsync rewrites its own earlier output.
        foreach (var arg in new[] { "-nostdin", "-hide_banner", "-loglevel", "error", "-y", "-i", Path.GetFullPath(source.Path), "-vf", filter, "-frames:v", "1", Path.GetFullPath(output) })
            start.ArgumentList.Add(arg);
        using var process = new Process { StartInfo = start };
        try
        {
            process.Start();
            var stdout = process.StandardOutput.ReadToEndAsync(CancellationToken.None);
            var stderr = process.StandardError.ReadToEndAsync(CancellationToken.None);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException)
            {
                // The process is stopped and waited on either way; only the caller's own
                // cancellation is reported as cancellation.
                process.Kill(true); await process.WaitForExitAsync(CancellationToken.None);
                token.ThrowIfCancellationRequested();
                throw new StudioException("IMAGE_PREPARE_FAILED", "參考圖預處理逾時；請換一張參考圖或重新匯入原圖。");
            }
            await Task.WhenAll(stdout, stderr);
            if (process.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
                throw new StudioException("IMAGE_PREPARE_FAILED", "參考圖預處理失敗，可能是原圖損壞；請換一張參考圖或重新匯入原圖。");
        }
        catch (Exception error) when (error is not StudioException and not OperationCanceledException)
        { throw new StudioException("IMAGE_PREPARE_FAILED", "無法執行 FFmpeg 預處理參考圖；請到環境與安裝重新檢查影音元件。"); }
        return source with { Path = output, Sha256 = StudioStore.HashFile(output), Bytes = new FileInfo(output).Length };
    }
}
