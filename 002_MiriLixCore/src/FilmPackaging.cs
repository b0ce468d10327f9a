namespace MiriLix.Core;

// Optional title and credits cards. Their length comes only from the two
// toggles; with both empty no time is set aside for them.
public static class FilmPackaging
{
    public const int TitleDurationMs = 2_000;
    public const int MinContentDurationMs = 500;

    /// <summary>
    /// Each nonblank toggle adds 2000 ms, so both together reserve 4000 ms.
    /// </summary>
    public static int WrapperDurationMs(RenderOptions options) =>
        (string.IsNullOrWhiteSpace(options.Title) ? 0 : TitleDurationMs) +
        (string.IsNullOrWhiteSpace(options.EndTitle) ? 0 : TitleDurationMs);

    // The film duration includes the title and credits; what remains after
    // them is the content.
    public static int ContentDurationMs(int filmDurationMs, RenderOptions options)
    {
        // A zero or negative film length means no target; 0 is passed on as "no target".
        if (filmDurationMs <= 0)
        {
            return 0;
        }
        int content = filmDurationMs - WrapperDurationMs(options);
        // With both cards on, a 4000 ms film leaves 0 ms and throws. Max(0, …) keeps the message
        // from showing a negative length.
        if (content < MinContentDurationMs)
        {
            throw new StudioException(
                "INPUT_INVALID",
                $"目標 {filmDurationMs / 1000.0:0.#} 秒扣掉片頭片尾 {WrapperDurationMs(options) / 1000.0:0.#} 秒後，正片只剩 {Math.Max(0, content) / 1000.0:0.#} 秒，不足以安排鏡頭。請加長目標秒數，或先關閉片頭片尾。");
        }
        return content;
    }

    public static double TitleDurationSeconds => TitleDurationMs / 1000.0;
}
