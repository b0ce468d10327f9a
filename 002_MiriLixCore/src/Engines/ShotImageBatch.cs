using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace MiriLix.Core.Engines;

/// <summary>
/// Builds and runs a batch of shot-image generations, one at a time, each warning a shot
/// that cannot generate instead of stopping the whole batch.
/// </summary>
public sealed record ShotImageOutcome(int Generated, IReadOnlyList<string> Problems);

public static class ShotImageBatch
{
    /// <summary>
    /// Asks the engine for a shot-image request per shot, up front. A shot whose request
    /// cannot be built is kept with its problem instead of stopping the build.
    /// </summary>
    public static async Task<IReadOnlyList<ShotImageRequest>> BuildAsync(
        StudioStore store,
        GenerationService generation,
        string projectId,
        string episodeId,
        IReadOnlyList<Shot> shots,
        CancellationToken token)
    {
        // Capabilities are fetched once for the whole batch, so every shot picks its profile from
        // the same snapshot.
        var capabilities = await generation.CapabilitiesAsync(token);
        var built = new List<ShotImageRequest>();
        foreach (var shot in shots)
        {
            token.ThrowIfCancellationRequested();
            var boundReferences = ShotComposition.Bound(store, shot);
            // A missing profile throws out of the whole build rather than being recorded per shot,
            // since no later shot could be served either.
            var profile = ShotComposition.SelectProfile(capabilities, boundReferences.Count > 0)
                ?? throw new StudioException("ENGINE_UNAVAILABLE", "尚無可用的生圖方案。請先在環境與 AI 設定選擇雲端服務並保存 API key，或安裝本機生圖引擎。");

            try
            {
                var req = await generation.ShotImageRequestAsync(
                    profile.ProfileId, projectId, episodeId, shot.Id, token);
                built.Add(new ShotImageRequest(shot, req, null));
            }
            catch (StudioException ex)
            {
                // Only StudioException is kept as a per-shot problem; any other exception still
                // ends the build.
                built.Add(new ShotImageRequest(shot, null, $"鏡 {shot.Number}：{ex.Message}"));
            }
        }

        return built;
    }

    /// <summary>
    /// Runs each ready request as its own generation, binding its image to its shot's
    /// keyframe the moment it succeeds. A failing or flagged shot is collected and warned
    /// about — it never stops the shots around it.
    /// </summary>
    public static async Task<ShotImageOutcome> RunAsync(
        StudioStore store,
        GenerationService generation,
        IReadOnlyList<ShotImageRequest> batch,
        IProgress<string>? progress,
        CancellationToken token)
    {
        var ready = batch.Where(item => item.Ready).ToArray();
        // Problem is taken as non-null for every item that is not Ready, so build-time failures
        // lead the outcome's list.
        var problems = batch.Where(item => !item.Ready).Select(item => item.Problem!).ToList();

        var generated = 0;
        foreach (var item in ready)
        {
            // Once cancelled, each remaining shot is still listed as not sent, so the outcome
            // accounts for every ready shot.
            if (token.IsCancellationRequested)
            {
                problems.Add($"鏡 {item.Shot.Number}：已停止，這一鏡未送出。");
                continue;
            }

            progress?.Report($"正在生成鏡 {item.Shot.Number}（{Array.IndexOf(ready, item) + 1}/{ready.Length}）…");
            try
            {
                var request = item.Request!;
                // Cloud requests go through AcceptCloud before each send; local profiles are sent
                // unchanged.
                if (Cloud.CloudProfiles.IsCloud(request.ProfileId)) request = generation.AcceptCloud(generation.PrepareCloud(request));
                var single = new Progress<EngineProgress>(p =>
                    progress?.Report($"鏡 {item.Shot.Number}：{p.Message}"));
                var result = await generation.GenerateAsync(request, single, token);
                if (result.AssetIds.Count == 0)
                {
                    problems.Add($"鏡 {item.Shot.Number}：沒有產生圖片。");
                    continue;
                }

                // Only the last returned asset is bound to the shot; earlier ones from the same
                // run are left unassigned.
                store.AssignAssetToShot(item.Shot.Id, result.AssetIds[^1]);
                generated++;
            }
            catch (OperationCanceledException)
            {
                // Cancellation mid-generation ends the loop, so later shots get no message of
                // their own, only this one.
                problems.Add($"鏡 {item.Shot.Number}：已停止，未開始的鏡頭都沒有送出。");
                break;
            }
            catch (Exception ex)
            {
                problems.Add($"鏡 {item.Shot.Number}：{ex.Message}");
            }
        }

        return new ShotImageOutcome(generated, problems);
    }
}
