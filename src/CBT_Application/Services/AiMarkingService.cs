/*
 * MarkAnswersAsync picks answers that are not empty, not yet marked and not approved. They must
 * answer non-objective, non-reference questions in attempts that are no longer in progress,
 * optionally narrowed to a class and a subject. Each gets a suggested score and found/missed
 * feedback, and one save at the end writes them all. Split turns comma-separated keywords or free
 * text into a list without case-insensitive duplicates.
 */
using System.Text.RegularExpressions;
using CBT_Application.Data;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Services
{
    /// <summary>
    /// Suggests scores for written (theory) answers inside the program: the share of the
    /// question's keywords found in the answer, or, where it has none, the share of the
    /// words of its model answer. Suggestions wait for a teacher's approval.
    /// </summary>
    public class AiMarkingService
    {
        private readonly ApplicationDbContext _dbContext;

        public AiMarkingService(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<(int marked, List<string> errors)> MarkAnswersAsync(int? classId, int? subjectId)
        {
            var query = from a in _dbContext.StudentAnswers
                        join q in _dbContext.Questions on a.QuestionId equals q.Id
                        where q.QuestionType != "Objective" && !q.IsReference
                              && a.ExamAttempt.Status != "InProgress"
                              && !a.AiMarked && !a.AiApproved
                              && a.AnswerText != null && a.AnswerText != ""
                        select new { Answer = a, Question = q, a.ExamAttempt.Exam!.ClassId };

            if (classId.HasValue)
                query = query.Where(x => x.ClassId == classId.Value);
            if (subjectId.HasValue)
                query = query.Where(x => x.Question.SubjectId == subjectId.Value);

            var rows = await query.ToListAsync();
            var errors = new List<string>();
            var marked = 0;

            foreach (var row in rows)
            {
                var q = row.Question;
                var keywords = Split(q.Keywords, ",");
                if (keywords.Count == 0)
                    keywords = Split(q.ModelAnswer, null).Where(w => w.Length > 3).ToList();

                if (keywords.Count == 0)
                {
                    var error = $"Question {q.QuestionNumber ?? q.Id} has neither keywords nor a model answer; its answers were not marked.";
                    // The message would repeat for every answer to that question, so it is added
                    // only once.
                    if (!errors.Contains(error)) errors.Add(error);
                    continue;
                }

                // This is a substring match that ignores case, so "cell" is also found inside
                // "Cells".
                var found = keywords.Where(k => row.Answer.AnswerText!.Contains(k, StringComparison.OrdinalIgnoreCase)).ToList();
                var missed = keywords.Except(found).ToList();
                var marks = q.MaxScore > 0 ? q.MaxScore : ExamScoringService.DefaultTheoryMarks;

                // Example: with MaxScore 10 and 3 of 4 keywords found, 10 × 3 / 4 = 7.5, which
                // rounds away from zero to 8.
                row.Answer.AiSuggestedScore = (int)Math.Round(marks * (decimal)found.Count / keywords.Count, MidpointRounding.AwayFromZero);
                row.Answer.AiFeedback = $"Found: {(found.Count > 0 ? string.Join(", ", found) : "none")}. " +
                                        $"Missed: {(missed.Count > 0 ? string.Join(", ", missed) : "none")}.";
                row.Answer.AiMarked = true;
                marked++;
            }

            // The answers came from a tracked query, so setting their fields above is enough for
            // this save to write them.
            await _dbContext.SaveChangesAsync();
            return (marked, errors);
        }

        /// <summary>Keywords split on the separator, or the words of a text when it is null.</summary>
        private static List<string> Split(string? text, string? separator)
        {
            if (string.IsNullOrWhiteSpace(text)) return new List<string>();
            // Free text splits on runs of characters that are not letters or digits; keywords
            // split only on commas, so a keyword may be a phrase.
            var parts = separator != null ? text.Split(separator) : Regex.Split(text, @"[^\p{L}\p{N}]+");
            return parts.Select(p => p.Trim()).Where(p => p.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
    }
}
