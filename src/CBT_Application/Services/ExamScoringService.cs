/*
 * Computes exam scores from an exam's question set and the students' stored answers.
 * ScoredQuestionRows selects the questions that count and projects them to QuestionRow, which both
 * GetTotalsAsync and Grade use, so totals and grading follow the same marks rules. Grade keeps the
 * latest answer per question, sets IsCorrect on the tracked StudentAnswer entities, and sums
 * objective hits and approved theory marks. GradeAttemptAsync and RecalculateExamAsync save those
 * flag changes before handing each result to WriteScoresAsync or FinalizeAsync. Static helpers
 * give the deadline, a percentage and the theory marking state.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Services;

/// <summary>
/// Exam scoring. Totals are derived from questions and attempt answers.
/// </summary>
public partial class ExamScoringService
{
    /// <summary>Marks for a written answer with no lecturer figure of its own.</summary>
    public const int DefaultTheoryMarks = 10;

    public const int DeadlineGraceSeconds = 60;

    private readonly ApplicationDbContext _db;

    public ExamScoringService(ApplicationDbContext db) => _db = db;
    
    /// <summary>
    /// Minimal projection of a question, holding the rules that decide each question's type and
    /// marks.
    /// </summary>
    private sealed class QuestionRow
    {
        public int Id { get; set; }
        public string QuestionType { get; set; } = string.Empty;
        public string? CorrectAnswer { get; set; }
        public int MaxScore { get; set; }
        public bool IsObjective =>
            string.Equals(QuestionType, "Objective", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// An objective question is worth 1 mark; a theory question uses MaxScore when it is
        /// positive, otherwise DefaultTheoryMarks, so a MaxScore of 0 gives 10 and a MaxScore of 15
        /// gives 15.
        /// </summary>
        public int Marks => IsObjective
            ? 1
            : (MaxScore > 0 ? MaxScore : DefaultTheoryMarks);
    }
    
    /// <summary>
    /// Counts from the start time when there is one, otherwise from the creation time; a start of
    /// 09:00 with 90 minutes gives 10:30.
    /// </summary>
    public static DateTime DeadlineUtc(DateTime? startTime, DateTime createdAt, int durationMinutes) =>
        (startTime ?? createdAt).AddMinutes(durationMinutes);
    
    /// <summary>
    /// A null, zero or negative total returns 0 instead of dividing; otherwise the result is
    /// rounded to two places, so 7 of 9 gives 77.78.
    /// </summary>
    public static decimal Percent(int? score, int? total) =>
        (total ?? 0) <= 0 ? 0m : Math.Round((score ?? 0) / (decimal)total!.Value * 100m, 2);

    // ------------------------------------------------------------------
    // Theory marking state.
    // ------------------------------------------------------------------

    public enum TheoryState { None, Pending, Marked }

    /// <summary>
    /// With no theory marks the state is None whatever the pending count; otherwise any pending
    /// answer keeps it Pending.
    /// </summary>
    public static TheoryState GetTheoryState(int? theoryTotal, int theoryPending) =>
        (theoryTotal ?? 0) <= 0 ? TheoryState.None
        : theoryPending <= 0 ? TheoryState.Marked
                             : TheoryState.Pending;

    /// <summary>
    /// The objective count also serves as the objective marks, since each objective question is
    /// worth 1.
    /// </summary>
    public async Task<ExamTotals> GetTotalsAsync(Exam exam)
    {
        var rows = await ScoredQuestionRows(exam).ToListAsync();

        var objective = rows.Count(r => r.IsObjective);
        var theoryMarks = rows.Where(r => !r.IsObjective).Sum(r => r.Marks);

        return new ExamTotals(rows.Count, objective, rows.Count - objective, theoryMarks);
    }
    
    public sealed record ExamTotals(int QuestionCount, int ObjectiveCount, int TheoryCount, int TheoryTotal);

    // ------------------------------------------------------------------
    // Grading
    // ------------------------------------------------------------------

    /// <summary>
    /// Recompute the attempt's score from questions and persisted answers. Answers for
    /// questions that are no longer scorable contribute nothing.
    /// </summary>
    public async Task<GradeResult?> GradeAttemptAsync(
        int attemptId,
        string? finalizeReason = null,
        DateTime? endTime = null)
    {
        // The attempt is read untracked; only its Exam is needed here, to pick the questions.
        var attempt = await _db.ExamAttempts
            .AsNoTracking()
            .Include(a => a.Exam)
            .FirstOrDefaultAsync(a => a.Id == attemptId);
        if (attempt == null) return null;

        var questions = await ScoredQuestionRows(attempt.Exam)
            .ToListAsync();
        var qdict = questions.ToDictionary(r => r.Id);

        // These answers are tracked, so the IsCorrect flags that Grade sets are persisted by the
        // save below.
        var answers = await _db.StudentAnswers
            .Where(a => a.AttemptId == attemptId)
            .ToListAsync();

        var result = Grade(qdict, answers);

        await _db.SaveChangesAsync();

        // A non-null reason routes through FinalizeAsync, and its boolean is stored on the result;
        // otherwise only the scores are written.
        if (finalizeReason != null)
        {
            result.Finalized = await FinalizeAsync(attemptId, result, finalizeReason, endTime);
        }
        else
        {
            await WriteScoresAsync(attemptId, result);
        }

        return result;
    }
    private static GradeResult Grade(
        Dictionary<int, QuestionRow> questions, List<StudentAnswer> answers)
    {
        // The student's latest answer for each question is the one that stands.
        var current = answers
            .GroupBy(a => a.QuestionId)
            .Select(g => g.OrderByDescending(a => a.Id).First())
            .ToList();

        // Every older answer to a question is marked incorrect, so only the standing answer can
        // count.
        var currentIds = current.Select(a => a.Id).ToHashSet();
        foreach (var stale in answers)
        {
            if (!currentIds.Contains(stale.Id))
                stale.IsCorrect = false;
        }

        int objectiveScore = 0, theoryScore = 0, theoryPending = 0;

        foreach (var a in current)
        {
            // Reset first, so an answer to a question that is no longer scored, or a theory
            // answer, stays false.
            a.IsCorrect = false;

            // Answers to questions outside the scored set add nothing.
            if (!questions.TryGetValue(a.QuestionId, out var q))
                continue;

            if (q.IsObjective)
            {
                // Both sides are trimmed and compared ignoring case, so " b " matches the key "B";
                // a null or empty key never matches.
                var key = q.CorrectAnswer?.Trim();
                var picked = a.SelectedOption?.Trim();
                if (!string.IsNullOrEmpty(key) &&
                    string.Equals(key, picked, StringComparison.OrdinalIgnoreCase))
                {
                    a.IsCorrect = true;
                    objectiveScore += 1;
                }
            }
            else if (!string.IsNullOrWhiteSpace(a.AnswerText))
            {
                // An approved answer takes FinalScore, then AiSuggestedScore, then 0, clamped to
                // 0..Marks; 12 on a 10-mark question counts 10 and -3 counts 0. Blank theory
                // answers neither score nor count as pending.
                if (a.AiApproved)
                    theoryScore += Math.Clamp(
                        a.FinalScore ?? a.AiSuggestedScore ?? 0, 0, q.Marks);
                else
                    theoryPending++;
            }
        }

        // Totals come from the full question set rather than from the answers, so unanswered
        // questions still count toward them.
        return new GradeResult
        {
            ObjectiveScore = objectiveScore,
            ObjectiveTotal = questions.Values.Count(q => q.IsObjective),
            TheoryScore = theoryScore,
            TheoryTotal = questions.Values.Where(q => !q.IsObjective).Sum(q => q.Marks),
            TheoryPending = theoryPending,
            QuestionCount = questions.Count
        };
    }

    /// <summary>
    /// Finalized is settable because it is filled in after grading.
    /// </summary>
    public sealed class GradeResult
    {
        public int ObjectiveScore { get; init; }
        public int ObjectiveTotal { get; init; }
        public int TheoryScore { get; init; }
        public int TheoryTotal { get; init; }
        public int TheoryPending { get; init; }
        public int QuestionCount { get; init; }
        public bool Finalized { get; set; }
    }

    /// <summary>
    /// Recompute every completed attempt of an exam, so students, lists and the
    /// result sheet all agree with the graded total.
    /// </summary>
    public async Task<int> RecalculateExamAsync(int examId)
    {
        var exam = await _db.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == examId);
        if (exam == null) return 0;

        var questions = await ScoredQuestionRows(exam)
            .ToListAsync();
        var qdict = questions.ToDictionary(r => r.Id);

        // Only Completed attempts are regraded.
        var attemptIds = await _db.ExamAttempts
            .Where(a => a.ExamId == examId && a.Status == "Completed")
            .Select(a => a.Id).ToListAsync();

        // All answers for the exam's completed attempts are loaded in one query and grouped by
        // attempt in memory.
        var allAnswers = await _db.StudentAnswers
            .Where(a => a.ExamAttempt.ExamId == examId && a.ExamAttempt.Status == "Completed")
            .ToListAsync();
        var byAttempt = allAnswers.GroupBy(a => a.AttemptId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var results = new List<(int AttemptId, GradeResult Result)>();
        foreach (var attemptId in attemptIds)
        {
            // An attempt with no answers is graded against an empty list, giving zero scores but
            // the full totals.
            byAttempt.TryGetValue(attemptId, out var ans);
            results.Add((attemptId, Grade(qdict, ans ?? [])));
        }

        // One save covers the flag changes from every attempt; the scores are then written one
        // attempt at a time.
        await _db.SaveChangesAsync();
        foreach (var computed in results)
            await WriteScoresAsync(computed.AttemptId, computed.Result);

        // This is the number of attempts regraded, and it is 0 when the exam does not exist.
        return results.Count;
    }

    /// <summary>
    /// Questions come from the exam's subject, and reference questions are excluded.
    /// </summary>
    private IQueryable<QuestionRow> ScoredQuestionRows(Exam exam)
    {
        var subjectId = exam.SubjectId;
        var typeFilter = exam.QuestionTypeFilter;

        var query = _db.Questions.AsNoTracking()
            .Where(q => q.SubjectId == subjectId && !q.IsReference);
        // A null or empty filter keeps every question type.
        if (!string.IsNullOrEmpty(typeFilter))
            query = query.Where(q => q.QuestionType == typeFilter);

        // Project to plain columns; IsObjective and Marks are computed in memory.
        return query.Select(q => new QuestionRow
        {
            Id = q.Id,
            QuestionType = q.QuestionType,
            CorrectAnswer = q.CorrectAnswer,
            MaxScore = q.MaxScore
        });
    }
}
