/*
 * Maps error codes to guidance for the user and turns exceptions into that guidance or into a
 * diagnostic report the user can copy. The static constructor fills one ordinal dictionary through
 * Add, and it runs once before any other member reads the dictionary. Each entry holds a title, a
 * cause, a next step, a retryable flag and a destination. An exception goes through CodeOf, then
 * For, then Report. CodeOf picks a code from the exception type, and For looks the code up,
 * falling back to the UNEXPECTED_ERROR entry relabelled with the unknown code. Report prints that
 * guidance with the exception message passed through Redact, which shortens path-like tokens to
 * their last component.
 */
namespace MiriLix.Core.Diagnostics;

/// <summary>
/// Single catalog of every user-facing error code. Messages state the cause and
/// the concrete next step; nothing here is a raw exception dump.
/// </summary>
public static class ErrorCatalog
{
    /// <summary>
    /// Keys use ordinal comparison, so lookups are exact and case-sensitive: "gpu_busy" misses the
    /// GPU_BUSY entry, and For falls back to the unexpected-error guidance. Add goes through
    /// Dictionary.Add, which throws on a repeated key. A repeated code inside the static
    /// constructor therefore surfaces as a TypeInitializationException on the first use of the
    /// class.
    /// </summary>
    private static readonly Dictionary<string, ErrorGuidance> Entries =
        new(StringComparer.Ordinal);

    private const string Retry = "可以直接再試一次；已保存的劇本、分鏡與素材都不會改變。";
    /// <summary>
    /// Next step shared by entries whose cloud request may already be billing. Among the shown
    /// entries only CLOUD_SUBMISSION_UNKNOWN uses it, in place of its own literal sentence.
    /// </summary>
    private const string CloudBilling =
        "雲端已提交的請求可能仍在計費，請先到任務紀錄查詢原工作，不要重新送出。";

    /// <summary>
    /// Each Add call passes code, title, cause and next step by position. Retryable and destination
    /// are named arguments that default to false and ErrorDestination.None when left out. Codes
    /// must stay unique across every group below, because one repeat aborts the whole constructor
    /// and leaves the catalog unusable.
    /// </summary>
    static ErrorCatalog()
    {
        // ---- 輸入與資料來源 ----
        Add("INPUT_INVALID", "輸入內容不符合規則",
            "有欄位超出長度、數值範圍或使用了不支援的選項。",
            "依訊息修正該欄位後再送出。分鏡時長須為 0.5–60 秒。");
        // Marked retryable with a destination, unlike most input errors above and below it; each
        // entry's flags are chosen one by one, not per group.
        Add("PREPARATION_INVALID", "自動準備結果不完整",
            "AI 回傳的角色、場景、分鏡關聯不完整，或總長不符合你設定的目標長度。沒有套用任何資料。",
            "原始結果已保留。請再按一次自動準備；若連續失敗，改用較明確的劇本或換一個 AI 模型。",
            retryable: true, destination: ErrorDestination.AiSettings);
        Add("MASK_INVALID", "遮罩圖片無法使用",
            "遮罩必須是與原圖同尺寸的黑白圖片。",
            "重新繪製遮罩，或改用文字描述指示要修改的位置。");
        Add("VERSION_REQUIRED", "缺少版本資訊",
            "這項材料沒有標明確切版本，不能放進正式流程。",
            "改用附有 exact version 的官方材料包。", destination: ErrorDestination.Setup);
        Add("LICENSE_REQUIRED", "需要先確認授權",
            "匯入的模型或 LoRA 缺少可保存的授權標示。",
            "補上授權標示，確認你有權使用後再匯入。");
        Add("CONSENT_REQUIRED", "需要肖像或聲音授權",
            "使用真人角色或聲音前，必須先保存授權證據。",
            "在角色／場景設定補上授權證據素材再繼續。", destination: ErrorDestination.Shots);

        // ---- 專案／集數／素材 ----
        Add("SELECTION_REQUIRED", "尚未選用素材",
            "這個鏡頭在目前版本還沒有選用圖片、影片或配音。",
            "先為該鏡選用素材，再輸出成片。", destination: ErrorDestination.Assets);
        Add("PROJECT_NOT_FOUND", "找不到作品",
            "作品可能已被移除或資料位置已變更。",
            "回到作品清單重新選擇，或到備份與資料確認資料位置。",
            destination: ErrorDestination.Backup);
        Add("PROJECT_ARCHIVED", "作品或集數在回收區",
            "資料已移入回收區，不會在回收區狀態下建立或覆寫內容。",
            "先到專案／集數回收區還原，再重新操作。");
        Add("PROJECT_BUSY", "作品正在執行其他工作",
            "同一個作品已經有生成或輸出在進行。", "等目前工作結束或先取消，再開始新的工作。",
            destination: ErrorDestination.Tasks);
        Add("EPISODE_NOT_FOUND", "找不到集數",
            "集數可能已被移除或改到其他作品。", "回到作品清單重新選擇集數。");

        Add("ASSET_MISSING", "找不到素材檔案",
            "素材紀錄存在，但實際檔案已不在資料目錄。",
            "從備份還原資料目錄，或重新匯入這份素材。", destination: ErrorDestination.Backup);
        Add("ASSET_HASH_MISMATCH", "素材內容已被變更",
            "檔案的雜湊值與匯入時不同，可能被外部程式修改或毀損。",
            "從備份還原，或重新匯入正確的檔案。不會使用已變更的素材繼續生成。",
            destination: ErrorDestination.Backup);
        Add("ASSET_NOT_ARCHIVED", "素材不在回收區",
            "只有已移入回收區的素材可以執行這個動作。", "先把素材移入回收區再操作。",
            destination: ErrorDestination.Assets);
        Add("ASSET_RETAINED", "素材仍被使用中",
            "這份素材已被核可或選用到鏡頭，不會被清理或覆寫。",
            "先撤銷核可或改選其他素材，再重試。", destination: ErrorDestination.Assets);
        Add("PATH_INVALID", "檔案路徑超出資料目錄",
            "為了安全，素材只能位於作品資料目錄內。",
            "改用資料目錄內的檔案，或重新匯入一份。");
        Add("OUTPUT_EXISTS", "輸出檔案已存在", "不會覆蓋既有檔案。",
            "換一個檔名或資料夾再輸出。");
        Add("IMPORT_TARGET_EXISTS", "匯入目標已存在", "目標位置已有同名內容，不會覆寫。",
            "換一個目標位置，或先移除既有內容。");
        Add("RESTORE_TARGET_EXISTS", "還原目標已存在", "目標資料夾已有資料，不會覆寫既有作品。",
            "選一個空的資料夾還原。", destination: ErrorDestination.Backup);

        // ---- 影音工具 ----
        Add("MEDIA_PROBE_UNAVAILABLE", "影音驗證元件未備妥",
            "找不到可用的 FFmpeg／FFprobe，無法驗證素材內容。",
            "到環境與安裝重新檢查並安裝影音工具。", retryable: true,
            destination: ErrorDestination.Setup);
        Add("MEDIA_PROBE_TIMEOUT", "素材驗證逾時",
            "FFprobe 在時限內沒有回應，檔案可能過大或已損壞。",
            "確認檔案完整後重試；必要時改用較小的檔案。", retryable: true,
            destination: ErrorDestination.Setup);
        Add("MEDIA_TOOL_UNAVAILABLE", "影音工具不可用",
            "FFmpeg 不存在或無法執行。", "到環境與安裝重新檢查影音元件。", retryable: true,
            destination: ErrorDestination.Setup);
        Add("FONT_UNAVAILABLE", "字幕字型不可用", "找不到燒入字幕所需的中文字型。",
            "到環境與安裝補齊字型，或先關閉燒入字幕（SRT 字幕檔仍會輸出）。",
            destination: ErrorDestination.Setup);
        Add("AUDIO_TOO_LONG", "配音長度超過鏡頭",
            "這段配音比鏡頭設定的時長還長，成片會被截斷。",
            "把鏡頭時長改長，或重新產生較短的配音。", destination: ErrorDestination.Shots);
        Add("VIDEO_TOO_SHORT", "影片長度不足",
            "鏡頭影片比設定時長短，無法填滿這一鏡。",
            "把鏡頭時長改短，或重新生成較長的影片。", destination: ErrorDestination.Shots);
        Add("RENDER_DURATION_MISMATCH", "成片長度與分鏡不符",
            "輸出結果的長度和分鏡總長差距過大，不會當成有效成片。",
            "檢查各鏡素材長度後重新輸出。", retryable: true, destination: ErrorDestination.Shots);
        Add("RENDER_TIMEOUT", "輸出逾時", "FFmpeg 在時限內沒有完成。",
            "減少鏡頭數或縮短總長後重新輸出；既有素材保留。", retryable: true);
        Add("OUTPUT_INVALID", "產出結果無法使用",
            "回傳的內容不是完整可解碼的媒體，或格式不在支援範圍。",
            "原始結果已保留，不會匯入不完整的素材。請重新生成一次。", retryable: true);
        Add("OUTPUT_MISSING", "找不到產出結果",
            "任務已完成，但輸出檔案不在預期位置。", "到任務紀錄用「繼續／查詢任務」重新取回。",
            retryable: true, destination: ErrorDestination.Tasks);
        Add("OUTPUT_TOO_LARGE", "產出結果超過大小限制",
            "引擎輸出超出允許的檔案大小。", "降低解析度或長度後重新生成。");
        Add("IMAGE_PREPARE_FAILED", "參考圖預處理失敗",
            "縮放或補邊參考圖時失敗，可能是原圖損壞。", "換一張參考圖，或重新匯入原圖。",
            retryable: true, destination: ErrorDestination.Assets);

        // ---- 工作與 GPU ----
        Add("TASK_NOT_FOUND", "找不到這個工作",
            "工作紀錄可能屬於其他資料位置。", "到任務紀錄重新整理後再操作。",
            destination: ErrorDestination.Tasks);
        Add("TASK_STATE_CONFLICT", "工作狀態不允許這個動作",
            "工作已經結束或正在其他階段，不能重複執行。",
            "到任務紀錄重新整理，依目前狀態選擇繼續、重試或取消。",
            destination: ErrorDestination.Tasks);
        Add("TASK_ALREADY_SUBMITTED", "工作已經提交過",
            "為了不重複計費與重複運算，同一個工作不會送出兩次。",
            "到任務紀錄用「繼續／查詢任務」取回結果。", destination: ErrorDestination.Tasks);
        Add("IDEMPOTENCY_CONFLICT", "重複的工作識別",
            "同一個識別碼已經對應到另一個工作。", "重新建立一個新的生成工作。");
        Add("RECONCILE_REQUIRED", "需要先確認上次執行結果",
            "上次執行沒有確認停止，必須先對帳才能重試。",
            "到任務紀錄用「繼續／查詢任務」確認後再重試。", destination: ErrorDestination.Tasks);
        Add("RECOVERY_INVALID", "工作快照無效",
            "保存的請求內容已無法解析，不會用不確定的參數重跑。", "重新建立一個新的生成工作。");
        // CodeOf maps every OperationCanceledException to this code, including subclasses such as
        // TaskCanceledException. Any cancellation that surfaces as that exception type is
        // therefore reported with this guidance.
        Add("USER_CANCELLED", "已依你的要求停止",
            "你取消了這次操作。", "已保存的資料都保留，隨時可以重新開始。", retryable: true);
        Add("PROCESS_STOP_UNKNOWN", "無法確認程序已停止",
            "本機引擎的停止結果不明，暫時不會釋放 GPU。",
            "等待數秒後到任務紀錄重新整理；若持續發生，重新啟動工作室。",
            destination: ErrorDestination.Tasks);
        Add("STALE_INPUT", "輸入在排隊期間被改動",
            "分鏡版本或素材核可狀態在等待時變了，不會用舊版本繼續。",
            "重新整理後再建立一次生成工作。", retryable: true,
            destination: ErrorDestination.Shots);
        Add("STALE_LEASE", "GPU 租約已過期",
            "另一個工作已接手 GPU，這次執行不會寫入結果。",
            "到任務紀錄重新整理，再重試這個工作。", retryable: true,
            destination: ErrorDestination.Tasks);
        Add("STALE_PROFILE", "模型方案版本已變更",
            "生成方案與原工作鎖定的版本不同，不會自動改用其他版本。",
            "建立一個新的生成工作。", destination: ErrorDestination.AiSettings);
        Add("STALE_REFERENCE", "角色或場景在排隊期間被改動",
            "綁定的角色、場景、聲音或參考素材變了，原工作不會改用新版本。",
            "重新整理後再建立一次生成工作。", retryable: true,
            destination: ErrorDestination.Shots);

        Add("GPU_BUSY", "GPU 正在被其他工作使用",
            "本機一次只允許一個 GPU 工作，避免顯示記憶體不足。",
            "等目前工作完成，或先取消它再重試。", retryable: true,
            destination: ErrorDestination.Tasks);
        Add("GPU_OTHER_WORKSPACE", "GPU 被另一個資料位置佔用",
            "另一個工作室資料目錄正在使用同一張 GPU。",
            "關閉另一個工作室視窗，或等它的工作結束。", retryable: true);
        Add("GPU_RELEASE_PENDING", "GPU 尚未釋放", "上一個工作的程序還沒確認停止。",
            "等待數秒後重試；若持續發生，重新啟動工作室。", retryable: true,
            destination: ErrorDestination.Tasks);

        // ---- 本機引擎與方案 ----
        Add("ENGINE_UNAVAILABLE", "沒有可用的生成方案",
            "這項功能還沒有通過材料與簽章驗證的本機方案，雲端也沒有對應介接。",
            "到 AI 設定改用雲端服務，或到環境與安裝補齊本機模型材料。",
            destination: ErrorDestination.AiSettings);
        Add("ENGINE_FAILED", "本機引擎執行失敗", "引擎回報工作失敗或被取消。",
            "重試一次；若持續失敗，到環境與安裝重新檢查模型材料。", retryable: true,
            destination: ErrorDestination.Setup);
        Add("ENGINE_CRASH", "本機引擎提前結束",
            "引擎程序在完成前結束，常見原因是顯示記憶體不足。",
            "關閉其他佔用 GPU 的程式後重試，或降低解析度與生成長度。", retryable: true);
        Add("ENGINE_TIMEOUT", "本機引擎啟動逾時", "引擎在 60 秒內沒有就緒。",
            "重試一次；若持續發生，到環境與安裝重新檢查模型材料與防毒設定。",
            retryable: true, destination: ErrorDestination.Setup);
        Add("ENGINE_SESSION_CONFLICT", "已有引擎執行個體在執行",
            "同一台電腦已經有受管理的引擎在跑。",
            "等它結束，或重新啟動工作室後重試。", retryable: true);
        Add("ENGINE_PROTOCOL_INVALID", "引擎回應格式不符",
            "引擎回傳的內容不符合預期契約。",
            "到環境與安裝重新檢查引擎版本是否與方案相符。", retryable: true,
            destination: ErrorDestination.Setup);
        Add("ENGINE_ENDPOINT_INVALID", "引擎連線位址不合法",
            "引擎連線必須是受管理的本機 loopback 位址。",
            "重新啟動工作室；若持續發生，到環境與安裝重新安裝引擎。",
            destination: ErrorDestination.Setup);
        Add("NODE_VERSION_MISMATCH", "ComfyUI 版本與工作流不符",
            "工作流要求的版本和實際安裝的不同，不會用不相符的版本執行。",
            "到環境與安裝重新安裝與方案相符的引擎版本。",
            destination: ErrorDestination.Setup);
        Add("WORKFLOW_INVALID", "工作流定義無效",
            "工作流的操作類型或結構不符合契約。", "改用官方材料包中的工作流。",
            destination: ErrorDestination.Setup);
        Add("PROFILE_INVALID", "模型方案定義無效",
            "方案描述檔缺少必要欄位或設定不合法。",
            "到環境與安裝重新匯入官方材料包。", destination: ErrorDestination.Setup);
        Add("MODEL_HASH_MISMATCH", "模型檔案雜湊不符",
            "模型內容與清單記錄不同，不會載入未驗證的模型。",
            "到環境與安裝重新下載或重新匯入材料包。", destination: ErrorDestination.Setup);
        Add("MODEL_INVALID", "模型 ID 不合法",
            "模型 ID 必須是明確版本，不能使用 latest 或網址。",
            "到 AI 設定填入完整的模型 ID。", destination: ErrorDestination.AiSettings);
        Add("PROVIDER_INVALID", "不支援的 AI 服務",
            "指定的服務供應商不在支援範圍。",
            "到 AI 設定選擇本機、OpenAI 或 Gemini。",
            destination: ErrorDestination.AiSettings);
        Add("AI_MODE_INVALID", "AI 模式設定無效",
            "模式必須是自動、本機、OpenAI 或 Gemini 之一。", "到 AI 設定重新選擇模式。",
            destination: ErrorDestination.AiSettings);
        Add("AI_SETTINGS_INVALID", "AI 設定檔無效",
            "設定檔內容已損壞或被外部修改。",
            "到 AI 設定重新選擇服務並儲存，會重建設定檔。",
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_DISABLED", "尚未啟用雲端服務",
            "目前模式是本機，或還沒有設定雲端服務。",
            "到 AI 設定選擇 OpenAI 或 Gemini 並儲存 API key。",
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_KEY_REQUIRED", "尚未設定 API key",
            "這個服務還沒有可用的 API key。",
            "到 AI 設定輸入 API key；它只會保存在 Windows 認證管理員。",
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_KEY_INVALID", "API key 格式無效",
            "key 不能含空白，長度須在 8–1200 字元之間。",
            "到 AI 設定重新貼上完整的 API key。", destination: ErrorDestination.AiSettings);
        Add("CLOUD_KEY_SAVE_FAILED", "Windows 無法保存 API key", "認證管理員拒絕寫入。",
            "確認目前使用者有權存取認證管理員後重試。", retryable: true,
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_KEY_DELETE_FAILED", "Windows 無法移除 API key", "認證管理員拒絕刪除。",
            "手動到 Windows 認證管理員移除 MiriLixStudio/AI 項目。", retryable: true,
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_CONSENT_REQUIRED", "需要先同意本次雲端傳送",
            "每一次雲端生成都要單獨確認傳送內容與可能費用，不會沿用上次的同意。",
            "重新建立生成工作，並在確認視窗檢視內容後同意。",
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_GENERATION_FAILED", "雲端生成未成功",
            "供應商回報失敗，常見原因是內容限制或帳戶沒有該模型權限。",
            "到服務控制台確認權限與內容政策；原始回應已保留，不會自動重送。",
            destination: ErrorDestination.AiSettings);
        // Takes the shared CloudBilling constant as its next step, so editing that constant
        // changes this entry's text as well.
        Add("CLOUD_SUBMISSION_UNKNOWN", "雲端提交結果不明",
            "請求可能已經送達並開始計費，但沒有收到回條。",
            CloudBilling, destination: ErrorDestination.Tasks);
        Add("CLOUD_RECONCILE_REQUIRED", "需要先向雲端對帳",
            "這個工作的實際狀態尚未確認，不會重複送出。",
            "到任務紀錄用「繼續／查詢任務」確認後再決定。",
            destination: ErrorDestination.Tasks);
        Add("CLOUD_CANCEL_PENDING", "取消尚未確認",
            "已請求取消，但供應商還沒回報結果。取消等待不保證停止運算或計費。",
            "稍後到任務紀錄重新查詢這個工作。", destination: ErrorDestination.Tasks);
        Add("CLOUD_RECEIPT_INVALID", "雲端回條無效",
            "回傳的任務識別不符合預期格式，不會用它去查詢或下載。",
            "到任務紀錄重新查詢；若持續發生，建立新的生成工作。",
            destination: ErrorDestination.Tasks);
        Add("CLOUD_URL_REJECTED", "雲端下載位置不在核可網域",
            "為了不把 API key 送到非預期主機，這個位置被拒絕。",
            "稍後重試；若持續發生，回報這個錯誤碼。", retryable: true,
            destination: ErrorDestination.Tasks);
        Add("CLOUD_DOWNLOAD_FAILED", "雲端媒體下載失敗",
            "生成可能已完成，只是這次取檔失敗。",
            "到任務紀錄用「繼續／查詢任務」重新取回，不需要重新生成。", retryable: true,
            destination: ErrorDestination.Tasks);
        Add("CLOUD_OUTPUT_LIMIT", "雲端回應超過大小上限", "回傳內容超出允許的檔案大小。",
            "降低輸出長度或解析度後重新生成。");
        Add("CLOUD_CHECK_FAILED", "雲端連線檢查失敗",
            "無法完成與服務的連線或權限檢查。",
            "確認網路與 API key，再到 AI 設定重新檢查。", retryable: true,
            destination: ErrorDestination.AiSettings);
        Add("CLOUD_CHECK_CANCELLED", "雲端連線檢查已取消", "檢查在完成前被停止。",
            "到 AI 設定重新執行檢查。", retryable: true,
            destination: ErrorDestination.AiSettings);

        Add("REFERENCE_INVALID", "參考版本與作品不符",
            "角色、場景或聲音不屬於這個作品，參考資料不可跨作品使用。",
            "改選這個作品內的角色與場景版本。", destination: ErrorDestination.Shots);
        Add("REFERENCE_NOT_APPROVED", "參考素材尚未核可",
            "綁定的角色定妝圖、場景圖或授權證據還沒核可。",
            "先核可這些參考素材，再開始生成。", destination: ErrorDestination.Assets);
        Add("REFERENCE_UNSUPPORTED", "這個方案不支援已綁定的參考",
            "選定的工作流沒有角色／場景參考的輸入或描述綁定。",
            "改用支援多參考圖的方案，或清除鏡頭的參考綁定。",
            destination: ErrorDestination.AiSettings);
        Add("CONSENT_EXPIRED", "肖像或聲音授權已失效", "綁定的授權證據已過期或範圍空白。",
            "更新授權證據與有效期限後再生成。", destination: ErrorDestination.Shots);
        Add("VOICE_PROFILE_INVALID", "聲音設定無效", "聲音設定內容不合法。",
            "重新建立這個聲音設定。", destination: ErrorDestination.Shots);
        Add("VOICE_PROFILE_UNAVAILABLE", "選定聲音與此模型不相容",
            "這個配音方案只支援已保存的內建說話者與語速，不支援匯入音訊複製聲線。",
            "改選相容的內建聲線，或改用雲端配音。",
            destination: ErrorDestination.AiSettings);
        Add("LORA_FORMAT_INVALID", "LoRA 檔案格式無效",
            "只接受不超過 4 GiB 且結構完整的 safetensors。",
            "改用完整有效的 safetensors 檔案。");
        Add("LORA_HASH_MISMATCH", "LoRA 檔案已變更",
            "檔案雜湊與匯入時不同。", "從備份還原，或重新匯入這個 LoRA。",
            destination: ErrorDestination.Backup);
        Add("BACKUP_INVALID", "備份檔無效",
            "備份內容不完整或不是本產品的備份格式。",
            "改用由本工作室匯出的備份檔。", destination: ErrorDestination.Backup);
        Add("BACKUP_TOO_LARGE", "備份超過大小上限", "備份內容超出允許範圍。",
            "先清理回收區素材後重新備份。", destination: ErrorDestination.Backup);
        Add("LEGACY_DATABASE", "這是舊版資料庫",
            "舊版資料不支援原地升級，不會改寫你的原始檔案。",
            "保留原檔，另外選一個新的資料目錄開始；需要時用匯入功能搬移內容。",
            destination: ErrorDestination.Backup);
        Add("LEGACY_DATABASE_INVALID", "舊版資料庫無法讀取",
            "檔案損壞或不是可辨識的舊版資料庫。", "改用有效的備份還原。",
            destination: ErrorDestination.Backup);
        Add("SCHEMA_VERSION", "資料庫版本不相容",
            "資料目錄是由較新版本的工作室建立的。",
            "更新到最新版工作室，或改用相符版本的資料目錄。",
            destination: ErrorDestination.Backup);
        Add("COMPOSE_REFERENCE_REQUIRED", "缺少角色定妝圖或場景圖",
            "多參考圖生成需要至少一張已核可的角色定妝圖或場景圖。",
            "先完成角色定妝那一步，或為場景補一張參考圖。",
            destination: ErrorDestination.Shots);
        Add("COMPOSE_REFERENCE_LIMIT", "參考圖數量超過上限",
            "單次生成最多帶入 8 張參考圖。",
            "減少這一鏡綁定的角色數量，或把鏡頭拆成兩鏡。",
            destination: ErrorDestination.Shots);

        Add("CHARACTER_SHEET_REQUIRED", "角色還沒有定妝圖",
            "要讓角色在每個鏡頭保持一致，必須先固定一張定妝圖。",
            "回到角色定妝那一步，為每個角色產生或上傳一張定妝圖。",
            destination: ErrorDestination.Shots);

        Add("GEMINI_CONTENT_BLOCKED", "Gemini 因內容政策限制停止生成",
            "Gemini 判定請求或預計生成的內容觸及內容政策限制；未指出具體觸發的詞句或圖片。",
            "請檢查故事與參考圖；若需修改，回到創作頁調整後開始新的製作。若認為是誤判，可向 Google 回報。");
        Add("GEMINI_OUTPUT_LIMIT", "Gemini 回應達到長度上限",
            "這次回應達到輸出 token 上限，未取得完整結果。",
            "回到創作頁縮短故事或降低目標影片長度後，開始新的製作。");
        Add("GEMINI_RECITATION", "Gemini 因內容重複引用限制停止生成",
            "Gemini 回報生成內容觸及重複引用限制，未提供完整結果。",
            "檢查故事是否包含大段引用內容，改以自己的描述後開始新的製作。");
        Add("GEMINI_OUTPUT_INCOMPLETE", "Gemini 未回傳完整結果",
            "回應缺少可用結果，或 Gemini 回報的停止原因尚無對應說明；無法判定為輸出上限或內容限制。",
            "請提供畫面上的原因代碼協助診斷；已有素材會保留。");

        Add("PIPELINE_NOT_FOUND", "找不到這個製作流程",
            "流程紀錄可能屬於其他資料位置。",
            "回到作品清單重新開始一次製作。");
        Add("PIPELINE_STATE_CONFLICT", "流程狀態不允許這個動作",
            "流程已經結束，或目前階段還在執行。",
            "重新整理後依目前狀態選擇繼續或停止。", destination: ErrorDestination.Tasks);
        Add("PIPELINE_STEP_BLOCKED", "這個階段未完成",
            "尚未取得下一階段需要的結果。",
            "請依下方失敗原因處理後再繼續。");
        Add("PIPELINE_ALREADY_RUNNING", "已有製作流程在執行",
            "同一個作品一次只允許一個自動流程。",
            "等目前流程完成，或先停止它再開始新的。",
            destination: ErrorDestination.Tasks);
        Add("PIPELINE_CAPABILITY_MISSING", "這次製作還缺少必要能力",
            "開始前已檢查拆鏡、生圖、影片、配音與輸出；缺件時不會一邊生成一邊才發現做不完。",
            "依訊息補齊模型、API key 或影音工具；若只要靜圖故事板，請在創作頁明確選擇該路線。",
            destination: ErrorDestination.AiSettings);
        Add("CHARACTER_CONSISTENCY_UNAVAILABLE", "沒有可用的角色一致性生圖",
            "這一鏡綁定了定妝圖，但目前沒有多參考圖方案。不會改走純文字生圖卻仍宣稱人物一致。",
            "改用支援帶定妝圖生圖的雲端或本機方案，或先完成角色定妝所需的模型安裝。",
            destination: ErrorDestination.AiSettings);

        // This entry and the next three are the targets of CodeOf's type mapping. If one is
        // renamed, CodeOf still returns the old string, and For then serves the fallback guidance
        // under that old code.
        Add("PROCESS_STATE_UNKNOWN", "本機程序未回報執行狀態",
            "程序已啟動但無法取得狀態，通常是被防毒或權限阻擋。",
            "重試一次；若持續發生，到環境與安裝重新檢查影音元件與防毒白名單。",
            retryable: true, destination: ErrorDestination.Setup);
        Add("FILE_ACCESS_DENIED", "沒有檔案存取權限",
            "作業系統拒絕讀寫這個位置。",
            "換一個你有權限的資料夾，或以目前使用者身分重新開啟工作室。不需要關閉防毒或提權。");
        Add("DISK_IO_FAILED", "磁碟讀寫失敗",
            "檔案被其他程式佔用、磁碟空間不足或裝置已中斷。",
            "關閉佔用該檔案的程式、確認剩餘空間後重試。", retryable: true);
        Add("NETWORK_FAILED", "網路連線失敗", "無法連上服務，可能是斷網、代理或防火牆阻擋。",
            "確認網路後重試。已提交的雲端工作請到任務紀錄查詢，不要重新送出。", retryable: true,
            destination: ErrorDestination.Tasks);
        // For reads this entry with the indexer whenever a code is unknown. If it is removed or
        // renamed, every unknown code throws KeyNotFoundException instead of returning guidance.
        // Because it is retryable, unknown codes also report "可重試：是".
        Add("UNEXPECTED_ERROR", "發生未預期的錯誤", "這個錯誤還沒有對應的處理指引。",
            "請複製診斷資訊並回報。已保存的劇本、分鏡與素材都不會改變。", retryable: true);
    }

    /// <summary>
    /// Returns the dictionary's own key collection, not a snapshot. Dictionary promises no
    /// enumeration order, so callers must not rely on the declaration order above.
    /// </summary>
    public static IReadOnlyCollection<string> Codes => Entries.Keys;

    /// <summary>
    /// True only for catalogued codes, matched ordinally. For, by contrast, accepts any non-null
    /// code and always returns guidance.
    /// </summary>
    public static bool Contains(string code) => Entries.ContainsKey(code);

    /// <summary>
    /// Never fails for an unknown code while UNEXPECTED_ERROR exists. A null code makes TryGetValue
    /// throw ArgumentNullException, as Dictionary does for null keys.
    /// </summary>
    public static ErrorGuidance For(string code)
    {
        // The with expression builds a new record that differs only in Code, so the shared
        // fallback entry itself stays unchanged. For example, For("X_NEW") returns the
        // unexpected-error title, cause and next step, retryable true, with Code "X_NEW", so the
        // original code still reaches the user.
        return Entries.TryGetValue(code, out ErrorGuidance? guidance)
            ? guidance
            : Entries["UNEXPECTED_ERROR"] with { Code = code };
    }

    /// <summary>
    /// Composes CodeOf and For. A StudioException whose code is not catalogued therefore still
    /// shows that code, with the fallback texts.
    /// </summary>
    public static ErrorGuidance Describe(Exception error) => For(CodeOf(error));

    /// <summary>
    /// Arms are tried top to bottom and the first match wins, and only the outer exception is
    /// examined, never its inner exceptions. StudioException comes first, so its own code overrides
    /// the type mapping. FileNotFoundException and other IOException subclasses land on
    /// DISK_IO_FAILED. An InvalidOperationException whose message lacks the exact ordinal text
    /// falls through to UNEXPECTED_ERROR.
    /// </summary>
    public static string CodeOf(Exception error) => error switch
    {
        StudioException studio => studio.Code,
        OperationCanceledException => "USER_CANCELLED",
        UnauthorizedAccessException => "FILE_ACCESS_DENIED",
        InvalidOperationException op when op.Message.Contains(
            "Process was not started", StringComparison.Ordinal) => "PROCESS_STATE_UNKNOWN",
        HttpRequestException => "NETWORK_FAILED",
        IOException => "DISK_IO_FAILED",
        _ => "UNEXPECTED_ERROR",
    };

    /// <summary>
    /// Copyable diagnostics: code, type, and a redacted message — never prompts,
    /// account details or absolute user paths.
    /// </summary>
    public static string Report(Exception error, string? stage = null)
    {
        // The code may be uncatalogued, because For's fallback keeps the code it was given.
        ErrorGuidance guidance = Describe(error);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("MiriLix Studio 診斷資訊");
        sb.AppendLine("錯誤代碼：" + guidance.Code);
        sb.AppendLine("標題：" + guidance.Title);
        // The stage line appears only when a non-blank stage is passed; null, empty or whitespace
        // omits it entirely.
        if (!string.IsNullOrWhiteSpace(stage)) sb.AppendLine("階段：" + stage);
        sb.AppendLine("可重試：" + (guidance.Retryable ? "是" : "否"));
        // Type.Name is the simple name without namespace, for example "IOException".
        sb.AppendLine("例外類型：" + error.GetType().Name);
        // Only the message passes through Redact; code, title and flag come from the catalog
        // texts. The stack trace and inner exceptions are never written.
        sb.AppendLine("訊息：" + Redact(error.Message));
        // Local time, with K appending the UTC offset such as "+08:00", so reports from different
        // zones can still be ordered.
        sb.AppendLine("時間：" + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ssK"));
        return sb.ToString();
    }

    /// <summary>
    /// Collapses absolute filesystem paths to their final component so a pasted
    /// report never exposes the account name or drive layout. Whole-token
    /// replacement (rather than per-character) keeps the "…/" marker from
    /// surviving into the cleaned text.
    /// </summary>
    public static string Redact(string message)
    {
        // Null and empty both yield an empty string, so Report prints a bare label instead of
        // failing.
        if (string.IsNullOrEmpty(message)) return "";
        // Output is at most as long as the input plus a few marker characters, so the input length
        // is a close capacity guess.
        var cleaned = new System.Text.StringBuilder(message.Length);
        var token = new System.Text.StringBuilder();
        // Splits the message into tokens at boundary characters and collapses each token on its
        // own. Example: "無法開啟 'D:\work\a\slots.tmp.db'" becomes "無法開啟 '…/slots.tmp.db'", because
        // the quotes end the token and are kept around the result.
        foreach (char c in message)
        {
            // `"` `'` quote the paths in their own wording ('slots.tmp.db'); `、`
            // and the full-width punctuation separate several codes on one line.
            bool boundary = char.IsWhiteSpace(c)
                || c is '"' or '\'' or '(' or ')' or '、' or '（' or '）' or '，';
            // Any character outside this list, such as ':' or an ASCII comma, stays inside the
            // token. For example, "at:C:\x\y.log" collapses as one token to "…/y.log".
            if (boundary)
            {
                // The boundary character is appended after the collapsed token, so spacing, quotes
                // and brackets survive. Consecutive boundaries flush empty tokens, which Collapse
                // returns as "".
                cleaned.Append(Collapse(token)).Append(c);
                token.Clear();
            }
            else
            {
                token.Append(c);
            }
        }

        // Flushes the last token, which has no trailing boundary to trigger the flush inside the
        // loop.
        cleaned.Append(Collapse(token));
        return cleaned.ToString();
    }

    private static string Collapse(System.Text.StringBuilder token)
    {
        // Works on the whole token, so a path is either kept entirely or reduced to its leaf; no
        // partial prefix is left behind.
        string value = token.ToString();
        bool pathLike = value.Length > 3 && (value.Contains('/') || value.Contains('\\'))
            && !value.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        if (!pathLike) return value;
        // LastIndexOfAny finds the last separator of either kind, and +1 skips it. For
        // "C:\data\a.db" the leaf is "a.db"; mixed separators like "C:/x\y" give "y".
        string leaf = value[(value.LastIndexOfAny(['/', '\\']) + 1)..];
        // A token ending in a separator has an empty leaf, so "C:\temp\" becomes just "…" rather
        // than "…/".
        return leaf.Length == 0 ? "…" : "…/" + leaf;
    }

    /// <summary>
    /// Code is passed both as the dictionary key and as the record's Code field, so For's direct
    /// hits always return a Code equal to the lookup key. Because Add is internal, other code in
    /// the assembly can register further codes after the static constructor has run.
    /// </summary>
    internal static void Add(
        string code,
        string title,
        string cause,
        string next,
        bool retryable = false,
        ErrorDestination destination = ErrorDestination.None)
        => Entries.Add(code, new ErrorGuidance(code, title, cause, next, retryable, destination));
}
