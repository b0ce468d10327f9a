namespace MiriLix.Core;

/// <summary>
/// The parts of the native database layout that StudioStore.Initialize applies after its
/// CREATE TABLE IF NOT EXISTS script: columns older databases lack, the version steps, and the
/// history tables that are locked against change.
/// </summary>
internal static class Schema
{
    /// <summary>
    /// Columns that came after their table's first release. ALTER TABLE ADD COLUMN appends at the
    /// end, so each table's entries follow its column order in the CREATE script and a migrated
    /// table keeps the layout the positional INSERTs expect. A NOT NULL column needs its default
    /// here for existing rows.
    /// </summary>
    public static readonly (string Table, string Column, string Definition)[] AdditiveColumns =
    [
        ("assets", "origin", "TEXT NOT NULL DEFAULT 'imported'"),
        ("assets", "task_id", "TEXT REFERENCES generation_tasks(id)"),
        ("generation_tasks", "cancel_requested", "INTEGER NOT NULL DEFAULT 0"),
        ("task_attempts", "stop_evidence_json", "TEXT"),
        ("pipeline_steps", "request_json", "TEXT"),
        ("pipeline_steps", "error_code", "TEXT"),
        ("pipeline_steps", "error_action", "TEXT"),
    ];

    /// <summary>
    /// Each step runs only when native_schema holds its version and ends by writing the next one.
    /// They run after the added columns exist, and fill in what a column default cannot know.
    /// Version 2: outputs recorded in task_outputs are generated assets of their attempt's task,
    /// not imported ones. Version 3: a task waiting on a cancel, or interrupted during one, keeps
    /// its cancel request.
    /// </summary>
    public static readonly (long Version, string Sql)[] Migrations =
    [
        (1, "UPDATE assets SET origin='generated',task_id=(SELECT a.task_id FROM task_outputs o JOIN task_attempts a ON a.id=o.attempt_id WHERE o.asset_id=assets.id) WHERE task_id IS NULL AND id IN (SELECT asset_id FROM task_outputs);\nUPDATE native_schema SET version=2;"),
        (2, "UPDATE generation_tasks SET cancel_requested=1 WHERE state='cancel_requested' OR error='CANCEL_RECOVERY_REQUIRED';\nUPDATE native_schema SET version=3;"),
    ];

    /// <summary>
    /// Append-only history: revisions, decisions and events that the code only ever inserts.
    /// Initialize gives each a trigger that aborts any UPDATE or DELETE.
    /// </summary>
    public static readonly string[] Immutable =
    [
        "script_revisions", "shot_revisions", "shot_reference_bindings", "reference_revisions",
        "approvals", "selection_events", "asset_retirements", "task_events", "task_outputs",
    ];
}
