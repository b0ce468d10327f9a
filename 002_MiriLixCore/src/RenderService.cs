/*
 * Renders an episode into one MP4 by running an FFmpeg executable. RenderAsync checks each shot's
 * chosen visual and optional audio, then records a plan snapshot, a task and an attempt in the
 * store. It encodes one segment per title card and per shot, joins them, can burn in subtitles,
 * checks the output length, and copies the movie and any .srt next to outputPath. Run starts each
 * FFmpeg call in the task's work folder, polls for cancellation and a 20-minute limit, and stops
 * the process tree on failure. If that stop cannot be confirmed, the attempt is marked unknown and
 * the lease is not confirmed stopped.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MiriLix.Core;

public sealed class RenderService(StudioStore store, string ffmpegPath)
{
    private StudioStore _store = store; private string _ffmpegPath = ffmpegPath;
    /// <summary>
    /// An expectedDurationMs of 0 skips the check against the user's target length. On success the
    /// method returns outputPath unchanged.
    /// </summary>
    public async Task<string> RenderAsync(string episodeId, string outputPath, CancellationToken cancellationToken = default, RenderOptions? options = null, int expectedDurationMs = 0) {
        // Null options means no title cards, no burned subtitles and no font override.
        options ??= new RenderOptions("", "", false, null);
        if (!Path.IsPathFullyQualified(_ffmpegPath) || !File.Exists(_ffmpegPath)) throw new StudioException("ENGINE_UNAVAILABLE", "請先安裝已驗證 FFmpeg。");
        // The sidecar path is checked too, so the later copies, which refuse to overwrite, do not
        // fail after all the encoding is done. For "a.mp4" both "a.mp4" and "a.srt" must be
        // absent.
        if (File.Exists(outputPath) || File.Exists(Path.ChangeExtension(outputPath, ".srt"))) throw new StudioException("OUTPUT_EXISTS", "請選擇新的輸出檔名，避免覆蓋成片或字幕。");
        var shots=_store.ListShots(episodeId); if(shots.Count==0) throw new StudioException("INPUT_INVALID","請先建立分鏡。");
        // The project is found by searching every project's episodes, and First throws if no
        // project holds the episode. ToDictionary throws if two assets share an id.
        var project=_store.ListProjects().First(p=>_store.ListEpisodes(p.Id).Any(e=>e.Id==episodeId)); var assets=_store.ListAllAssets(project.Id).ToDictionary(a=>a.Id);
        var inputs=shots.Select(shot=>{
          // Only selections made for the shot's current revision count, and a video selection is
          // preferred over an image.
          var selections=_store.ListSelections(shot.Id).Where(x=>x.RevisionId==shot.RevisionId).ToList(); var visualSelection=selections.FirstOrDefault(x=>x.Stage=="video") ?? selections.FirstOrDefault(x=>x.Stage=="image"); if(visualSelection==null)throw new StudioException("SELECTION_REQUIRED",$"鏡頭 {shot.Number} 尚未為目前版本選用畫面。");
          var visual=assets[visualSelection.AssetId]; _store.VerifyAsset(visual); var info=_store.ProbeMedia(visual.Path);
          // There is a 0.05 s tolerance, so a 3000 ms shot accepts a video of 2.95 s or longer.
          // Images skip this check because they are looped.
          if(visual.Kind=="video" && info.DurationSeconds+0.05<shot.DurationMs/1000.0)throw new StudioException("VIDEO_TOO_SHORT",$"鏡頭 {shot.Number} 影片短於分鏡時長，請縮短鏡頭或更換素材。");
          var audioSel=selections.FirstOrDefault(x=>x.Stage=="audio"); var audio=audioSel==null?null:assets[audioSel.AssetId];
          // Audio longer than the shot would be cut by -t, so it is rejected. Shorter audio is
          // padded later by apad.
          if(audio!=null){_store.VerifyAsset(audio); if(_store.ProbeMedia(audio.Path).DurationSeconds>shot.DurationMs/1000.0+0.05)throw new StudioException("AUDIO_TOO_LONG",$"鏡頭 {shot.Number} 配音超過鏡頭長度，請先調整時長，避免截掉台詞。");}
          return new{Shot=shot,Visual=visual,Info=info,Audio=audio};
        }).ToList();
        // Any aspect other than 16:9 or 1:1 falls back to a vertical 720:1280 frame.
        string dimensions=_store.GetProjectSettings(project.Id).Aspect switch{"16:9"=>"1280:720","1:1"=>"1080:1080",_=>"720:1280"};
        // The font is checked before the task is created, so a missing font leaves no queued task.
        string? font=null;
        if(!string.IsNullOrWhiteSpace(options.Title)||!string.IsNullOrWhiteSpace(options.EndTitle)||options.BurnSubtitles){
          // Without an override, the font is msjh.ttc from the system Fonts folder.
          font=options.FontPath??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts),"msjh.ttc");
          if(!Path.IsPathFullyQualified(font)||!File.Exists(font)||!new[]{".ttf",".ttc",".otf"}.Contains(Path.GetExtension(font).ToLowerInvariant()))throw new StudioException("FONT_UNAVAILABLE","請提供支援中文的本機字型檔。");
        }
        // This same snapshot becomes the task input, plan.json in the work folder, and the
        // render_plans row.
        string snapshot=JsonSerializer.Serialize(new{inputs,options,dimensions});
        string task=_store.CreateTask(project.Id,"render.ffmpeg",snapshot,Ids.New()); string work=Path.Combine(_store.DataDirectory,"renders",task); Directory.CreateDirectory(work); File.WriteAllText(Path.Combine(work,"plan.json"),snapshot);
        _store.Write(db=>StudioStore.Exec(db,"INSERT INTO render_plans VALUES($0,$1,$2)",task,episodeId,snapshot));
        if(font!=null){
          // The font is copied twice. fonts/caption.* serves the subtitles filter's fontsdir, and
          // title-font.* is what AddTitleAsync looks up. Both are relative paths because FFmpeg
          // runs with work as its current folder.
          Directory.CreateDirectory(Path.Combine(work,"fonts"));File.Copy(font,Path.Combine(work,"fonts","caption"+Path.GetExtension(font).ToLowerInvariant()));File.Copy(font,Path.Combine(work,"title-font"+Path.GetExtension(font).ToLowerInvariant()));
        }
        // On Windows the render holds a machine-wide GPU lease. Elsewhere it holds an exclusive
        // lock file in the temp folder opened with FileShare.None, so a second concurrent open
        // fails. Both are released when the method exits.
        using var gpuLease=OperatingSystem.IsWindows()?MiriLix.Core.Engines.MachineGpuLease.Acquire():null; using var testLock=OperatingSystem.IsWindows()?null:new FileStream(Path.Combine(Path.GetTempPath(),"mirilix-render-test.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // The generation returned here ties the attempt to this GPU acquisition.
        long generation=_store.AcquireGpu(task);
        var attempt=_store.BeginAttempt(task,generation,"ffmpeg",snapshot);
        if(OperatingSystem.IsWindows())gpuLease!.Record(new MiriLix.Core.Engines.GpuOwner(_store.DataDirectory,task,attempt.Id,"MiriLix.Render."+task));
        _store.RecordReceipt(attempt.Id,task,JsonSerializer.Serialize(new{task,work}));
        try{
        var segments=new List<string>();
        // Names follow the current list count, and a segment is added only after its encode
        // succeeds. So file names match the indices written to concat.txt: with a title,
        // segment-0000 is the title and segment-0001 the first shot.
        string NextSegment()=>Path.Combine(work,$"segment-{segments.Count:0000}.mp4");
        // The title goes through title.txt with expansion=none, so drawtext reads it literally and
        // the filter string needs no escaping. A solid colour source and silent stereo audio run
        // for TitleDurationSeconds. Single() requires exactly one title-font file in work.
        async Task AddTitleAsync(string title){cancellationToken.ThrowIfCancellationRequested();if(title.Length>200)throw new StudioException("INPUT_INVALID","片頭尾文字最多 200 字。");string segment=NextSegment();File.WriteAllText(Path.Combine(work,"title.txt"),title);string font=Path.GetFileName(Directory.GetFiles(work,"title-font.*").Single());var ta=BaseArgs();ta.AddRange(["-f","lavfi","-i",$"color=c=0x101820:s={dimensions.Replace(':','x')}:r=30","-f","lavfi","-i","anullsrc=r=48000:cl=stereo","-t",FilmPackaging.TitleDurationSeconds.ToString(System.Globalization.CultureInfo.InvariantCulture),"-vf",$"drawtext=fontfile={font}:textfile=title.txt:expansion=none:fontcolor=white:fontsize=40:x=(w-text_w)/2:y=(h-text_h)/2"]);ta.AddRange(EncodingArgs());ta.Add(segment);await Run(task,ta,work,cancellationToken);segments.Add(segment);}
        if(!string.IsNullOrWhiteSpace(options.Title))await AddTitleAsync(options.Title);
        foreach(var input in inputs){
          // Between shots, both the caller's token and the store's cancel flag are honoured.
          cancellationToken.ThrowIfCancellationRequested(); if(_store.IsCancellationRequested(task))throw new OperationCanceledException();
          var seg=NextSegment();
          var args=BaseArgs(); if(input.Visual.Kind=="image")args.AddRange(["-loop","1"]);
          args.AddRange(["-i",input.Visual.Path]);
          string audioMap="1:a:0";
          // Audio comes from the selected audio as input 1, else from the visual's own track via
          // 0:a:0 with no second input, else from a silent lavfi source as input 1.
          if(input.Audio!=null)args.AddRange(["-i",input.Audio.Path]);else if(input.Info.HasAudio)audioMap="0:a:0";else args.AddRange(["-f","lavfi","-i","anullsrc=r=48000:cl=stereo"]);
          // -t trims to the shot length. scale keeps the aspect ratio and pad centres the result,
          // so a 1080x1080 image in 1280:720 becomes 720x720 with 280 px bars on each side. apad
          // extends short audio up to -t.
          args.AddRange(["-map","0:v:0","-map",audioMap,"-t",(input.Shot.DurationMs/1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture),"-vf",$"scale={dimensions}:force_original_aspect_ratio=decrease,pad={dimensions}:(ow-iw)/2:(oh-ih)/2,setsar=1","-af","apad"]);
          args.AddRange(EncodingArgs()); args.Add(seg);
          await Run(task,args,work,cancellationToken); segments.Add(seg);
        }
        if(!string.IsNullOrWhiteSpace(options.EndTitle))await AddTitleAsync(options.EndTitle);
        // The entries are relative file names resolved against work, which satisfies -safe 1.
        File.WriteAllLines(Path.Combine(work,"concat.txt"),segments.Select((_,i)=>$"file 'segment-{i:0000}.mp4'"));
        // Subtitle times start after the opening title card when one is set. Shots without dialogue
        // emit no cue but still advance the clock, keeping later cues aligned with their shots.
        var srt=new StringBuilder();int pos=string.IsNullOrWhiteSpace(options.Title)?0:FilmPackaging.TitleDurationMs,n=1;foreach(var s in shots){if(!string.IsNullOrWhiteSpace(s.Dialogue))srt.AppendLine($"{n++}\n{Srt(pos)} --> {Srt(pos+s.DurationMs)}\n{s.Dialogue.Replace("\r","")}\n");pos+=s.DurationMs;}
        // Written as UTF-8 with a BOM.
        if(srt.Length>0)File.WriteAllText(Path.Combine(work,"movie.srt"),srt.ToString(),new UTF8Encoding(true));
        string movie=Path.Combine(work,"movie.mp4");
        var final=BaseArgs(); final.AddRange(["-f","concat","-safe","1","-i","concat.txt"]);
        // Burning subtitles forces the video to be re-encoded while the audio is copied. Otherwise
        // every stream is copied, which relies on all segments sharing EncodingArgs.
        if(options.BurnSubtitles&&srt.Length>0)final.AddRange(["-vf","subtitles=movie.srt:fontsdir=fonts","-c:v","libx264","-pix_fmt","yuv420p","-c:a","copy"]);else final.AddRange(["-c","copy"]);
        final.AddRange(["-movflags","+faststart",movie]);
        await Run(task,final,work,cancellationToken);
        // The expected length is the sum of the shots plus the title-card time from
        // WrapperDurationMs. The output must fall within 0.3 s of that.
        var qc=_store.ProbeMedia(movie); int expectedMs=shots.Sum(s=>s.DurationMs)+FilmPackaging.WrapperDurationMs(options);
        if(Math.Abs(qc.DurationSeconds-expectedMs/1000.0)>0.3)throw new StudioException("RENDER_DURATION_MISMATCH","輸出時長與分鏡加片頭尾不符，未交付成片。");
        // The output is also checked against the user's target length, within the range returned
        // by Bounds.
        if(expectedDurationMs>0){var(lower,upper)=CreativePreparation.Bounds(expectedDurationMs);if(qc.DurationSeconds*1000<lower||qc.DurationSeconds*1000>upper)throw new StudioException("RENDER_DURATION_MISMATCH",$"成片 {qc.DurationSeconds:0.###} 秒，不在你設定的 {expectedDurationMs/1000.0:0.#} 秒 ±{CreativePreparation.DurationTolerance:P0} 範圍內，未交付成片。");}
        // A final cancel check before delivery, so a cancelled task never writes to outputPath.
        if(_store.IsCancellationRequested(task))throw new OperationCanceledException();
        File.Copy(movie,outputPath,false);
        if(srt.Length>0){string subtitlePath=Path.ChangeExtension(outputPath,".srt");File.Copy(Path.Combine(work,"movie.srt"),subtitlePath,false);}
        // The asset is imported from the work copy of the movie, and the attempt is closed with
        // its id before the lease is confirmed stopped.
        var output=_store.ImportGeneratedAsset(project.Id,movie,task);_store.CompleteAttemptAfterConfirmedStop(attempt.Id,true,[output.Id],JsonSerializer.Serialize(new{processesExited=true,outputQc=true}));gpuLease?.ConfirmStopped();return outputPath;
        }catch(OperationCanceledException){if(!_store.IsCancellationRequested(task))_store.RequestCancel(task);_store.CompleteAttemptAfterConfirmedStop(attempt.Id,false,[],JsonSerializer.Serialize(new{processesExited=true,cancelled=true}));gpuLease?.ConfirmStopped();throw;}catch(Exception ex){if(ex is StudioException {Code:"PROCESS_STOP_UNKNOWN"})_store.MarkSubmissionUnknown(attempt.Id);else{_store.CompleteAttemptAfterConfirmedStop(attempt.Id,false,[],JsonSerializer.Serialize(new{processesExited=true,code=ex is StudioException studioError?studioError.Code:"RENDER_FAILED"}));gpuLease?.ConfirmStopped();}throw;}
    }
    /// <summary>
    /// -n makes FFmpeg refuse to overwrite any existing file. Srt(61500) yields "00:01:01,500".
    /// </summary>
    private static List<string> BaseArgs()=>["-nostdin","-hide_banner","-loglevel","error","-n"];private static string[] EncodingArgs()=>["-r","30","-c:v","libx264","-pix_fmt","yuv420p","-c:a","aac","-ar","48000","-ac","2"];private static string Srt(int ms)=>TimeSpan.FromMilliseconds(ms).ToString(@"hh\:mm\:ss\,fff",System.Globalization.CultureInfo.InvariantCulture);

    private async Task Run(string task,IEnumerable<string> args,string work,CancellationToken token)
    {
        using Process process=new();
        // This configured Process is started only on the non-Windows path below.
        process.StartInfo=new ProcessStartInfo(_ffmpegPath){UseShellExecute=false,CreateNoWindow=true,WorkingDirectory=work,RedirectStandardError=true,RedirectStandardOutput=true};
        foreach(var value in args)process.StartInfo.ArgumentList.Add(value);
        if(OperatingSystem.IsWindows()){
            // On Windows, FFmpeg is started through OwnedWindowsProcess under a name derived from
            // the task.
            using var owned=MiriLix.Core.Engines.OwnedWindowsProcess.Start(_ffmpegPath,args.ToArray(),work,"MiriLix.Render."+task);
            // Both streams are drained at once so that a full pipe cannot stall FFmpeg.
            var output=owned.Output.ReadToEndAsync();var error=owned.Error.ReadToEndAsync();
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
            try{_store.RecordProcess(task,owned.Id,owned.Started);timeout.CancelAfter(TimeSpan.FromMinutes(20));
                while(!owned.HasExited){if(_store.IsCancellationRequested(task))throw new OperationCanceledException();await Task.Delay(150,timeout.Token);}await owned.WaitAsync(timeout.Token);await output;await error;if(owned.ExitCode!=0)throw new StudioException("ENGINE_FAILED",$"FFmpeg 執行失敗（代碼 {owned.ExitCode}）。");return;
            }catch(Exception ex){try{if(!owned.HasExited)await owned.StopAsync();}catch{throw new StudioException("PROCESS_STOP_UNKNOWN","未能確認 FFmpeg 程序樹停止，資源保持鎖定。");}
                // An InvalidOperationException is reported as an engine failure once the process
                // has been stopped.
                if(ex is InvalidOperationException)throw new StudioException("ENGINE_FAILED","本機 FFmpeg 未能回報執行狀態。請再試一次輸出；若持續發生，請到設定重新檢查影音元件。");
                if(ex is OperationCanceledException&&timeout.IsCancellationRequested&&!token.IsCancellationRequested)throw new StudioException("RENDER_TIMEOUT","單次轉檔超過 20 分鐘，請縮短工作或检查硬體。");
                throw;
            }
        }
        process.Start();var err=process.StandardError.ReadToEndAsync();var outp=process.StandardOutput.ReadToEndAsync();
        // The timeout is measured by the stopwatch and checked on every 150 ms poll, alongside
        // both cancellation sources.
        try{_store.RecordProcess(task,process.Id,process.StartTime);var stopwatch=Stopwatch.StartNew();
            while(!process.HasExited){if(stopwatch.Elapsed>TimeSpan.FromMinutes(20))throw new StudioException("RENDER_TIMEOUT","單次轉檔超過 20 分鐘，請縮短工作或检查硬體。");if(token.IsCancellationRequested||_store.IsCancellationRequested(task))throw new OperationCanceledException(token);await Task.Delay(150,token);}await process.WaitForExitAsync(CancellationToken.None);await outp;await err;
            if(process.ExitCode!=0)throw new StudioException("ENGINE_FAILED",$"FFmpeg 執行失敗（代碼 {process.ExitCode}）。");
        }catch(Exception){
            // Kill(true) ends the whole process tree. If killing fails with those exceptions,
            // PROCESS_STOP_UNKNOWN is raised, which RenderAsync catches to mark the attempt
            // unknown and keep the lease.
            try{if(!process.HasExited){process.Kill(true);await process.WaitForExitAsync(CancellationToken.None);}}
            catch(Exception stop)when(stop is InvalidOperationException or System.ComponentModel.Win32Exception) {throw new StudioException("PROCESS_STOP_UNKNOWN","未能確認 FFmpeg 停止，資源保持鎖定，請先恢復任務。");}
            throw;
        }
    }
}
