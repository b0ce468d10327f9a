/*
 * Finishes a cloud generation attempt in one transaction. It records the task's outputs, sets the
 * attempt and the task to the same final state and error, and logs a task event.
 */
using System.Text.Json;
namespace MiriLix.Core;
public sealed partial class StudioStore{
 /// <summary>
 /// Unlike the local completion path, no GPU lease is checked. A pending cancel turns even a
 /// successful run into cancelled. Each output must be an asset created for this very task in its
 /// project. INSERT OR IGNORE lets a repeated output id pass, and script.plan may succeed with no
 /// outputs.
 /// </summary>
 internal void CompleteCloud(string attemptId,bool success,IEnumerable<string> outputs,string? error=null)=>Write(db=>{var attempt=GetAttempt(attemptId);var task=GetTask(attempt.TaskId);if(!attempt.EngineId.StartsWith("cloud:")||task.State is "succeeded"or"failed"or"cancelled")throw new StudioException("TASK_STATE_CONFLICT","雲端工作已結束。");var cancel=IsCancellationRequested(task.Id);var state=cancel?"cancelled":success?"succeeded":"failed";var ids=outputs.ToArray();var operation=task.Operation;if(success&&!cancel&&operation!="script.plan"&&ids.Length==0)throw new StudioException("OUTPUT_INVALID","缺少雲端輸出。");foreach(var id in ids){if(Scalar<int>(db,"SELECT count(*) FROM assets WHERE id=$0 AND project_id=$1 AND task_id=$2",id,task.ProjectId,task.Id)!=1)throw new StudioException("OUTPUT_INVALID","雲端輸出不屬於此任務。");Exec(db,"INSERT OR IGNORE INTO task_outputs VALUES($0,$1)",attemptId,id);}Exec(db,"UPDATE task_attempts SET state=$0,stop_evidence_json=$1 WHERE id=$2",state,JsonSerializer.Serialize(new{stopped=true,error}),attemptId);Exec(db,"UPDATE generation_tasks SET state=$0,error=$1 WHERE id=$2",state,error,task.Id);return Exec(db,"INSERT INTO task_events(task_id,state,created_at) VALUES($0,$1,$2)",task.Id,state,DateTimeOffset.UtcNow.ToString("O"));});
}
