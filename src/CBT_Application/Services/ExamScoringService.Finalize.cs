using CBT_Application.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace CBT_Application.Services;

public partial class ExamScoringService
{
    /// <summary>
    /// Turns an InProgress attempt into Completed with its scores, once: an attempt that is
    /// already finished is left as it is and false comes back. The status check and the
    /// update are one statement, so two requests racing cannot both finalize.
    /// </summary>
    private async Task<bool> FinalizeAsync(int attemptId, GradeResult result, string reason, DateTime? endTime)
    {
        var end = endTime ?? DateTime.UtcNow;
        var rows = await _db.ExamAttempts
            .Where(a => a.Id == attemptId && a.Status == "InProgress")
            .ExecuteUpdateAsync(s =>
            {
                SetScores(s, result);
                s.SetProperty(a => a.Status, "Completed")
                 .SetProperty(a => a.EndTime, end)
                 .SetProperty(a => a.SubmitReason, reason);
            });
        return rows == 1;
    }

    /// <summary>Writes the scores without touching the status.</summary>
    private Task WriteScoresAsync(int attemptId, GradeResult result) =>
        _db.ExamAttempts
            .Where(a => a.Id == attemptId)
            .ExecuteUpdateAsync(s => SetScores(s, result));

    private static void SetScores(UpdateSettersBuilder<ExamAttempt> s, GradeResult result) => s
        .SetProperty(a => a.Score, result.ObjectiveScore)
        .SetProperty(a => a.TotalQuestions, result.ObjectiveTotal)
        .SetProperty(a => a.TheoryScore, result.TheoryScore)
        .SetProperty(a => a.TheoryTotal, result.TheoryTotal)
        .SetProperty(a => a.TheoryPending, result.TheoryPending);
}
