/*
 * An admin-only page for watching one exam's students live and acting on their attempts.
 * OnGetAsync fills the exam and class dropdowns. OnGetPollData and OnGetExport both get their rows
 * from BuildAsync, which merges the class roster with each student's latest attempt and with
 * per-attempt counts. The end, reset and continue handlers and the bulk handler all call the same
 * EndAsync, ResetAsync and ContinueAsync helpers, which share the scoped DbContext. OnGetDetails
 * returns one attempt question by question, and the CSV export reuses the board rows without any
 * filter.
 */
using System;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Rendering;
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CBT_Application.Pages
{
    /// <summary>
    /// Every handler on this page, GET and POST alike, requires the Admin role.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class LiveMonitorModel : PageModel
    {
        /// <summary>
        /// Rows per page for the poll response; 45 matching rows give three pages of 20, 20 and 5.
        /// </summary>
        private const int PageSize = 20;
        /// <summary>
        /// Upper bound for extra minutes on continue, applied by both the single and the bulk
        /// handler; 600 minutes is ten hours.
        /// </summary>
        private const int MaxExtraMinutes = 600;

        /// <summary>
        /// Passed to the JSON results for polling and details so that DTO properties such as
        /// AttemptId are serialised as attemptId.
        /// </summary>
        private static readonly JsonSerializerOptions CamelCase = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        /// <summary>
        /// Attempts loaded by ResetAsync and ContinueAsync are tracked here and saved through it,
        /// so the bulk loop clears its change tracker between items.
        /// </summary>
        private readonly ApplicationDbContext _dbContext;
        private readonly ExamScoringService _scoring;

        public LiveMonitorModel(ApplicationDbContext dbContext, ExamScoringService scoring)
        {
            _dbContext = dbContext;
            _scoring = scoring;
        }

        // ---- Page state -----------------------------------------------------------------

        [BindProperty(SupportsGet = true)]
        public int? ExamId { get; set; }

        /// <summary>
        /// ExamId and ClassFilter only preselect the dropdowns in OnGetAsync; the poll and export
        /// handlers take their filters as parameters instead of reading these properties.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int? ClassFilter { get; set; }

        [BindProperty(SupportsGet = true)]
        public string? StatusFilter { get; set; }      // NotStarted | InProgress | Completed

        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        /// <summary>
        /// Defaults to the first page when the query string has no page value.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int CurrentPage { get; set; } = 1;

        /// <summary>
        /// Filled only by OnGetAsync, so both lists stay null during the AJAX handlers.
        /// </summary>
        public SelectList? ExamList { get; set; }
        public SelectList? ClassList { get; set; }

        public async Task OnGetAsync()
        {
            // Newest exams come first, and each label joins the title with its class name in
            // brackets so exams with the same title can be told apart.
            var exams = await _dbContext.Exams
                .AsNoTracking()
                .OrderByDescending(e => e.CreatedAt)
                .Select(e => new { e.Id, Label = e.Title + " (" + e.Class.ClassName + ")" })
                .ToListAsync();

            // ExamId is the selected value, so a bound query-string exam is shown as already
            // chosen.
            ExamList = new SelectList(exams, "Id", "Label", ExamId);

            // Every class is listed, sorted by name; the chosen ClassFilter is preselected in the
            // same way.
            var classes = await _dbContext.Classes.AsNoTracking().OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassFilter);
        }

        // ---- The live board -------------------------------------------------------------

        public class StudentRowDto
        {
            /// <summary>
            /// Stays 0 when the student has no attempt; HasAttempt tells that case apart.
            /// </summary>
            public int AttemptId { get; set; }
            public int StudentId { get; set; }
            public string RegistrationNumber { get; set; } = string.Empty;
            public string FullName { get; set; } = string.Empty;
            public string? ImagePath { get; set; }
            /// <summary>
            /// Only these three strings are produced by BuildAsync; any attempt status other than
            /// InProgress is shown as Completed.
            /// </summary>
            public string Status { get; set; } = "NotStarted";     // NotStarted | InProgress | Completed
            public string? SubmitReason { get; set; }
            public int AnsweredCount { get; set; }
            public int TotalQuestions { get; set; }
            /// <summary>
            /// While live, this is the count of correct objective answers so far; after the attempt
            /// ends it is the stored score.
            /// </summary>
            public int? Score { get; set; }
            public bool ScoreIsLive { get; set; }   // still in progress
            public int ObjectiveTotal { get; set; }
            public int? TheoryScore { get; set; }
            public int TheoryTotal { get; set; }
            public int TheoryPending { get; set; }
            /// <summary>
            /// Set only for in-progress rows and never below zero.
            /// </summary>
            public int? RemainingSeconds { get; set; }
            public DateTime? StartTime { get; set; }
            public DateTime? EndTime { get; set; }
            /// <summary>
            /// Falls back to StartTime when no activity has been recorded.
            /// </summary>
            public DateTime? LastActivity { get; set; }
            /// <summary>
            /// The raw number of violation records for the attempt, with no baseline subtracted.
            /// </summary>
            public int ViolationCount { get; set; }
            public bool HasAttempt { get; set; }
        }

        /// <summary>
        /// Counted across the class-filtered rows before the status and search filters, so the
        /// tiles stay the same while the admin narrows the list.
        /// </summary>
        public class SummaryDto
        {
            public int Total { get; set; }
            public int NotStarted { get; set; }
            public int InProgress { get; set; }
            public int Completed { get; set; }
            public int TheoryPending { get; set; }
        }

        /// <summary>
        /// A null Exam is how BuildAsync reports an unknown exam id to its callers.
        /// </summary>
        private sealed class MonitorResult
        {
            public Exam? Exam { get; set; }
            /// <summary>
            /// All-zero totals are only a default for the not-found case; BuildAsync replaces them.
            /// </summary>
            public ExamScoringService.ExamTotals Totals { get; set; } = new(0, 0, 0, 0);
            public SummaryDto Summary { get; set; } = new();
            public List<StudentRowDto> Rows { get; set; } = new();
        }

        /// <summary>
        /// Pages are cut after filtering and sorting. With 45 rows, totalPages is ceil(45 / 20) =
        /// 3; a requested page 5 is clamped to 3, so 40 rows are skipped and 5 returned. With no
        /// rows, totalPages is still 1.
        /// </summary>
        public async Task<IActionResult> OnGetPollData(int examId, int? classFilter, string? statusFilter, string? searchTerm, int currentPage = 1)
        {
            var result = await BuildAsync(examId, classFilter, statusFilter, searchTerm);
            if (result.Exam == null)
            {
                // An unknown exam gives success false and no rows.
                return new JsonResult(new { success = false }, CamelCase);
            }

            var total = result.Rows.Count;
            var totalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize));
            var page = Math.Clamp(currentPage, 1, totalPages);

            var rows = result.Rows
                .Skip((page - 1) * PageSize)
                .Take(PageSize)
                .ToList();

            // serverTimeUtc is taken after BuildAsync, so it is slightly later than the moment the
            // RemainingSeconds values were computed against.
            return new JsonResult(new
            {
                success = true,
                serverTimeUtc = DateTime.UtcNow,
                exam = new
                {
                    id = result.Exam.Id,
                    title = result.Exam.Title,
                    durationMinutes = result.Exam.DurationMinutes,
                    isActive = result.Exam.IsActive,
                    questionCount = result.Totals.QuestionCount,
                    objectiveCount = result.Totals.ObjectiveCount,
                    theoryTotal = result.Totals.TheoryTotal
                },
                summary = result.Summary,
                rows,
                totalStudents = total,
                totalPages,
                currentPage = page
            }, CamelCase);
        }

        // ---- Actions (shared by the buttons and the bulk bar) ---------------------------

        public async Task<IActionResult> OnPostEndAttempt(int attemptId)
        {
            // EndAsync grades the attempt, and its message is passed through unchanged.
            var (ok, message) = await EndAsync(attemptId);
            return new JsonResult(new { success = ok, message });
        }

        /// <summary>Throws the attempt away and starts it again from zero.</summary>
        public async Task<IActionResult> OnPostResetAttempt(int attemptId)
        {
            // Refused while the attempt is still in progress; see ResetAsync for the order of
            // checks.
            var (ok, message) = await ResetAsync(attemptId);
            return new JsonResult(new { success = ok, message });
        }

        /// <summary>Puts a student back in the exam when they were ended early (logout,
        /// network loss). Their answers are kept and the clock resumes.</summary>
        public async Task<IActionResult> OnPostContinueAttempt(int attemptId, int extraMinutes)
        {
            // extraMinutes is clamped before use: -5 becomes 0 and 900 becomes 600.
            var (ok, message) = await ContinueAsync(attemptId, Math.Clamp(extraMinutes, 0, MaxExtraMinutes));
            return new JsonResult(new { success = ok, message });
        }

        /// <summary>One command for every student ticked. Partial success is normal and
        /// is reported with the reason, not drowned in an error toast.</summary>
        public async Task<IActionResult> OnPostBulkAction(string action, int examId, List<int>? attemptIds, int extraMinutes)
        {
            // A null list, which binding gives when no ids are posted, is treated the same as an
            // empty one.
            if (attemptIds == null || attemptIds.Count == 0)
            {
                return new JsonResult(new { success = false, message = "No students selected." });
            }

            // Only these three names are accepted, which lets the switch below send every other
            // case to ContinueAsync.
            if (action != "EndAll" && action != "ResetAll" && action != "ContinueAll")
            {
                return new JsonResult(new { success = false, message = "Invalid action." });
            }

            var extra = Math.Clamp(extraMinutes, 0, MaxExtraMinutes);
            // Duplicate ids are dropped so no attempt is acted on twice; posting [4, 4, 7] is
            // reported as "of 2".
            var ids = attemptIds.Distinct().ToList();

            var done = 0;
            var problems = new List<string>();
            foreach (var id in ids)
            {
                // Attempts are handled one by one and in order; a failure on one does not stop the
                // rest.
                var (ok, message) = action switch
                {
                    "EndAll" => await EndAsync(id),
                    "ResetAll" => await ResetAsync(id),
                    _ => await ContinueAsync(id, extra)
                };

                if (ok)
                {
                    done++;
                }
                else
                {
                    problems.Add(message);
                }

                // Detaches whatever this iteration loaded, so entities from one attempt are not
                // held over into the next attempt's save.
                _dbContext.ChangeTracker.Clear();
            }

            // For example, "Done for 2 of 3 student(s). Not done: Attempt not found."
            var outcome = $"Done for {done} of {ids.Count} student(s).";
            if (problems.Count > 0)
            {
                // At most three distinct reasons are added, so the same refusal repeated for many
                // students appears once.
                outcome += " Not done: " + string.Join(" ", problems.Distinct().Take(3));
            }

            // Counts as success when at least one attempt was handled, even if others were
            // refused.
            return new JsonResult(new { success = done > 0, message = outcome });
        }

        /// <summary>
        /// Grading is left to the scoring service, with "AdminTerminated" as the submit reason. A
        /// null result is reported as not found, and a result that was not finalized is reported as
        /// already finished.
        /// </summary>
        private async Task<(bool ok, string message)> EndAsync(int attemptId)
        {
            var result = await _scoring.GradeAttemptAsync(attemptId, "AdminTerminated");
            if (result == null)
            {
                return (false, "Attempt not found.");
            }

            if (!result.Finalized)
            {
                return (false, "That attempt was already finished.");
            }

            return (true, $"Submitted. Objective score {result.ObjectiveScore} / {result.ObjectiveTotal}.");
        }

        /// <summary>
        /// The checks run in this order: the attempt must exist, must not be in progress, and its
        /// exam must be active. Only after that are answers deleted and the attempt rewritten as a
        /// fresh in-progress sitting.
        /// </summary>
        private async Task<(bool ok, string message)> ResetAsync(int attemptId)
        {
            var attempt = await _dbContext.ExamAttempts
                .Include(a => a.Exam)
                .FirstOrDefaultAsync(a => a.Id == attemptId);

            if (attempt == null)
            {
                return (false, "Attempt not found.");
            }

            if (attempt.Status == "InProgress")
            {
                return (false, "Terminate the attempt first, then reset it.");
            }

            if (!attempt.Exam.IsActive)
            {
                return (false, "Start the exam on the Exams page first, then reset the student.");
            }

            // Counted before the reset so the new baseline equals every violation recorded so far.
            var violations = await _dbContext.Violations.CountAsync(v => v.AttemptId == attemptId);

            // This student's answers only.
            await _dbContext.StudentAnswers
                .Where(a => a.AttemptId == attemptId)
                .ExecuteDeleteAsync();

            var now = DateTime.UtcNow;
            attempt.Status = "InProgress";
            attempt.Score = null;
            attempt.TotalQuestions = null;
            attempt.TheoryScore = null;
            attempt.TheoryTotal = null;
            attempt.TheoryPending = 0;
            attempt.EndTime = null;
            attempt.SubmitReason = null;
            // Setting StartTime to now is what gives the student the full duration again.
            attempt.StartTime = now;
            attempt.LastActivity = now;
            // Matching the baseline to the current count means that, as in ContinueAsync,
            // violations from the earlier sitting are not held against the new one.
            attempt.ViolationBaseline = violations;

            await _dbContext.SaveChangesAsync();

            return (true, "Reset. The student starts again with the full time.");
        }

        /// <summary>
        /// Rebuilds StartTime so the remaining time carries on. Example: a 60-minute exam gives
        /// totalSeconds 3600. Started 10:00 and ended 10:25 gives elapsed 1500. With 5 extra
        /// minutes, remaining is 3600 - 1500 + 300 = 2400, and StartTime becomes now minus 1200 s,
        /// so StartTime plus the duration falls 2400 s after now.
        /// </summary>
        private async Task<(bool ok, string message)> ContinueAsync(int attemptId, int extraMinutes)
        {
            var attempt = await _dbContext.ExamAttempts
                .Include(a => a.Exam)
                .FirstOrDefaultAsync(a => a.Id == attemptId);

            if (attempt == null)
            {
                return (false, "Attempt not found.");
            }

            if (attempt.Status == "InProgress")
            {
                return (false, "That student is already in the exam.");
            }

            if (!attempt.Exam.IsActive)
            {
                return (false, "Start the exam on the Exams page first, then continue the student.");
            }

            var now = DateTime.UtcNow;
            var totalSeconds = attempt.Exam.DurationMinutes * 60;
            // Attempts without a StartTime are timed from when they were created.
            var start = attempt.StartTime ?? attempt.CreatedAt;
            // An attempt with no recorded end is treated as having ended now.
            var end = attempt.EndTime ?? now;
            // Clamping keeps elapsed between 0 and the full duration, so time spent past the
            // deadline cannot push remaining below the extra minutes.
            var elapsed = (int)Math.Clamp((end - start).TotalSeconds, 0, totalSeconds);

            var remaining = totalSeconds - elapsed + (extraMinutes * 60);
            // This can only happen when the whole duration was used and no extra minutes were
            // given.
            if (remaining <= 0)
            {
                return (false, "This student has no time left. Give extra minutes to continue.");
            }

            // Violations recorded so far are not held against them when they come back,
            // so the baseline is made to match.
            var violations = await _dbContext.Violations.CountAsync(v => v.AttemptId == attemptId);

            attempt.Status = "InProgress";
            // remaining - totalSeconds is zero or negative unless extra minutes were granted; when
            // it is positive, StartTime lands in the future.
            attempt.StartTime = now.AddSeconds(remaining - totalSeconds);
            attempt.EndTime = null;
            attempt.SubmitReason = null;
            attempt.Score = null;
            attempt.TotalQuestions = null;
            attempt.TheoryScore = null;
            attempt.TheoryTotal = null;
            attempt.TheoryPending = 0;
            attempt.LastActivity = now;
            attempt.ViolationBaseline = violations;

            await _dbContext.SaveChangesAsync();

            // 2400 seconds gives "40 min 0 s".
            return (true, $"Continued with {remaining / 60} min {remaining % 60} s left.");
        }

        /// <summary>The questions an attempt is scored from - questions only, no reference passages.</summary>
        private IQueryable<Question> ScoredQuestions(Exam exam)
        {
            // An exam's scored questions are those of its subject that are not reference passages.
            // When QuestionTypeFilter is null or empty, every type is included. Both BuildAsync
            // counters and OnGetDetails use this, so live counts and detail rows rest on the same
            // question set.
            var subjectId = exam.SubjectId;
            var typeFilter = exam.QuestionTypeFilter;

            var query = _dbContext.Questions
                .AsNoTracking()
                .Where(q => q.SubjectId == subjectId && !q.IsReference);

            if (!string.IsNullOrEmpty(typeFilter))
            {
                query = query.Where(q => q.QuestionType == typeFilter);
            }

            return query;
        }

        /// <summary>
        /// One exam id in, one MonitorResult out. It loads the exam, its totals and attempts,
        /// gathers the students, gets answered, correct and violation counts per attempt in three
        /// grouped queries, builds one row per student and summarises them. Only then are the
        /// status and search filters applied and the rows sorted.
        /// </summary>
        private async Task<MonitorResult> BuildAsync(int examId, int? classFilter, string? statusFilter, string? searchTerm)
        {
            // An unknown id returns an empty result, which callers turn into success false or
            // NotFound.
            var exam = await _dbContext.Exams.AsNoTracking().FirstOrDefaultAsync(e => e.Id == examId);
            if (exam == null)
            {
                return new MonitorResult();
            }

            var totals = await _scoring.GetTotalsAsync(exam);
            var now = DateTime.UtcNow;

            var attempts = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Where(a => a.ExamId == examId)
                .ToListAsync();

            // Latest attempt per student wins.
            var attemptByStudent = attempts
                .GroupBy(a => a.StudentId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Id).First());

            var attemptStudentIds = attemptByStudent.Keys.ToList();

            // The whole class, plus anyone with an attempt even if they have since moved
            // - they still need to be graded and would otherwise vanish from the board.
            var students = await _dbContext.Students
                .AsNoTracking()
                .Where(s => s.ClassId == exam.ClassId || attemptStudentIds.Contains(s.Id))
                .ToListAsync();

            // Answered/violations/score per attempt, in bulk rather than a query per row.
            var answeredByAttempt = await _dbContext.StudentAnswers
                .Where(a => a.ExamAttempt.ExamId == examId)
                .Join(ScoredQuestions(exam), a => a.QuestionId, q => q.Id, (a, q) => new { a, q })
                .Where(x => (x.a.SelectedOption != null && x.a.SelectedOption != "") ||
                        (x.a.AnswerText != null && x.a.AnswerText != ""))
                .GroupBy(x => x.a.AttemptId, x => x.a)
                .Select(g => new { AttemptId = g.Key, Count = g.Select(y => y.QuestionId).Distinct().Count() })
                .ToDictionaryAsync(x => x.AttemptId, x => x.Count);

            // Correct means an objective question with a correct answer set, where the chosen
            // option matches it after trimming both and ignoring case; each question is counted
            // once per attempt.
            var correctByAttempt = await _dbContext.StudentAnswers
                .Where(a => a.ExamAttempt.ExamId == examId && a.SelectedOption != null)
                .Join(ScoredQuestions(exam), a => a.QuestionId, q => q.Id, (a, q) => new { a, q })
                .Where(x => x.q.QuestionType == "Objective" && x.q.CorrectAnswer != null &&
                             x.a.SelectedOption.Trim().ToUpper() == x.q.CorrectAnswer.Trim().ToUpper())
                .GroupBy(x => x.a.AttemptId, x => x.a)
                .Select(g => new { AttemptId = g.Key, Count = g.Select(y => y.QuestionId).Distinct().Count() })
                .ToDictionaryAsync(x => x.AttemptId, x => x.Count);

            // A plain count of all violation records per attempt for this exam.
            var violationsByAttempt = await _dbContext.Violations
                .AsNoTracking()
                .Where(v => v.ExamAttempt.ExamId == examId)
                .GroupBy(v => v.AttemptId)
                .Select(g => new { AttemptId = g.Key, Count = g.Count() })
                .ToDictionaryAsync(x => x.AttemptId, x => x.Count);

            var rows = new List<StudentRowDto>();

            foreach (var student in students)
            {
                // A null or non-positive ClassFilter means every class. The check runs on the
                // loaded students, so a moved student with an attempt is shown only under their
                // current class.
                if (classFilter.HasValue && classFilter.Value > 0 && student.ClassId != classFilter.Value)
                {
                    continue;
                }

                // attempt stays null for students who have never started.
                attemptByStudent.TryGetValue(student.Id, out var attempt);

                // A student who has not started gets these defaults and no attempt-specific
                // values.
                var row = new StudentRowDto
                {
                    StudentId = student.Id,
                    RegistrationNumber = student.RegistrationNumber,
                    FullName = student.FullName,
                    ImagePath = student.ImagePath,
                    // Before the first sitting these are the totals of the whole exam.
                    Status = "NotStarted",
                    TotalQuestions = totals.QuestionCount,
                    ObjectiveTotal = totals.ObjectiveCount,
                    TheoryTotal = totals.TheoryTotal,
                    HasAttempt = attempt != null
                };

                if (attempt != null)
                {
                    var live = attempt.Status == "InProgress";

                    row.AttemptId = attempt.Id;
                    row.Status = live ? "InProgress" : "Completed";
                    row.SubmitReason = attempt.SubmitReason;
                    row.AnsweredCount = answeredByAttempt.GetValueOrDefault(attempt.Id);
                    row.ViolationCount = violationsByAttempt.GetValueOrDefault(attempt.Id);
                    // AsUtc marks the stored times as UTC so they serialise with a UTC designator.
                    row.StartTime = AsUtc(attempt.StartTime ?? attempt.CreatedAt);
                    row.EndTime = AsUtc(attempt.EndTime);
                    row.LastActivity = AsUtc(attempt.LastActivity ?? attempt.StartTime);

                    if (live)
                    {
                        // The live score is the running correct count, scored only against
                        // objective questions.
                        row.Score = correctByAttempt.GetValueOrDefault(attempt.Id);
                        row.ScoreIsLive = true;

                        var deadline = ExamScoringService.DeadlineUtc(attempt.StartTime, attempt.CreatedAt, exam.DurationMinutes);
                        // Rounded up and floored at zero: 90.2 s left shows as 91, and a deadline
                        // already passed shows as 0.
                        row.RemainingSeconds = Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
                    }
                    else
                    {
                        // Finished attempts show their stored results and fall back to the exam
                        // totals only where a stored total is null.
                        row.Score = attempt.Score;
                        row.ObjectiveTotal = attempt.TotalQuestions ?? totals.ObjectiveCount;
                        row.TheoryScore = attempt.TheoryScore;
                        row.TheoryTotal = attempt.TheoryTotal ?? totals.TheoryTotal;
                        row.TheoryPending = attempt.TheoryPending;
                    }
                }

                rows.Add(row);
            }

            // Built from rows that have had only the class filter applied; see SummaryDto.
            var summary = new SummaryDto
            {
                Total = rows.Count,
                NotStarted = rows.Count(r => r.Status == "NotStarted"),
                InProgress = rows.Count(r => r.Status == "InProgress"),
                Completed = rows.Count(r => r.Status == "Completed"),
                TheoryPending = rows.Count(r => r.Status == "Completed" && r.TheoryPending > 0)
            };

            // A search term of only spaces trims to empty and filters nothing.
            var term = searchTerm?.Trim();
            var filtered = rows.Where(r =>
            {
                // The status filter must equal the row status exactly, including case.
                if (!string.IsNullOrEmpty(statusFilter) && r.Status != statusFilter)
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(term))
                {
                    var match = r.RegistrationNumber.Contains(term, StringComparison.OrdinalIgnoreCase) ||
                                r.FullName.Contains(term, StringComparison.OrdinalIgnoreCase);
                    if (!match)
                    {
                        return false;
                    }
                }

                return true;
            });

            return new MonitorResult
            {
                Exam = exam,
                Totals = totals,
                Summary = summary,
                Rows = filtered
                    // In progress first - that is who needs watching - then by registration number.
                    .OrderBy(r => r.Status switch { "InProgress" => 0, "Completed" => 1, _ => 2 })
                    .ThenBy(r => r.RegistrationNumber, StringComparer.OrdinalIgnoreCase)
                    .ToList()
            };
        }

        // ---- Per-student detail ---------------------------------------------------------

        private sealed class DetailRowDto
        {
            /// <summary>
            /// Comes from QuestionNumber, or from the question's position in the ordered list when
            /// that is null.
            /// </summary>
            public int Number { get; set; }
            public string Text { get; set; } = string.Empty;
            public string Type { get; set; } = "Objective";
            public string? Chosen { get; set; }      // objective: option; theory: answer text
            public string? Correct { get; set; }     // objective only
            public bool IsCorrect { get; set; }      // objective only
            public int MaxMarks { get; set; }
            public int? Mark { get; set; }           // objective: 1/0; theory: approved score
            public string? TheoryStatus { get; set; }
        }

        /// <summary>
        /// Lists one attempt against every scored question of its exam, in question-number order,
        /// together with the attempt's violations in time order. Scores are worked out here from
        /// the answers, but stored totals and scores are used where they exist.
        /// </summary>
        public async Task<IActionResult> OnGetDetails(int attemptId)
        {
            var attempt = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Include(a => a.Student)
                .Include(a => a.Exam)
                .FirstOrDefaultAsync(a => a.Id == attemptId);

            if (attempt == null)
            {
                return NotFound();
            }

            // Ordering by Id after QuestionNumber keeps questions without a number, or with the
            // same number, in a fixed order.
            var questions = await ScoredQuestions(attempt.Exam)
                .OrderBy(q => q.QuestionNumber)
                .ThenBy(q => q.Id)
                .Select(q => new
                {
                    q.Id,
                    q.QuestionNumber,
                    q.QuestionText,
                    q.QuestionType,
                    q.CorrectAnswer,
                    q.MaxScore
                })
                .ToListAsync();

            var answers = await _dbContext.StudentAnswers
                .AsNoTracking()
                .Where(a => a.AttemptId == attemptId)
                .ToListAsync();

            // When a question has several answer rows, the one with the highest Id is used.
            var answerByQuestion = answers
                .GroupBy(a => a.QuestionId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Id).First());

            var violations = await _dbContext.Violations
                .AsNoTracking()
                .Where(v => v.AttemptId == attemptId)
                .OrderBy(v => v.Timestamp)
                .ToListAsync();

            var rows = new List<DetailRowDto>();
            var objectiveCorrect = 0;
            var numbering = 0;

            foreach (var q in questions)
            {
                numbering++;
                answerByQuestion.TryGetValue(q.Id, out var a);

                // The type is compared without regard to case; anything that is not Objective is
                // treated as theory.
                var objective = string.Equals(q.QuestionType, "Objective", StringComparison.OrdinalIgnoreCase);

                var row = new DetailRowDto
                {
                    Number = q.QuestionNumber ?? numbering,
                    Text = Shorten(q.QuestionText, 160),
                    Type = objective ? "Objective" : "Theory"
                };

                if (objective)
                {
                    var correct = q.CorrectAnswer?.Trim();
                    row.Chosen = a?.SelectedOption;
                    row.Correct = q.CorrectAnswer;
                    // An objective question without a correct answer is never marked correct,
                    // whatever was chosen.
                    row.IsCorrect = a != null && !string.IsNullOrEmpty(correct) &&
                                    string.Equals(correct, a.SelectedOption?.Trim(), StringComparison.OrdinalIgnoreCase);
                    row.MaxMarks = 1;
                    row.Mark = row.IsCorrect ? 1 : 0;

                    if (row.IsCorrect)
                    {
                        objectiveCorrect++;
                    }
                }
                else
                {
                    // A MaxScore of zero or less falls back to the scoring service's default
                    // theory marks.
                    row.MaxMarks = q.MaxScore > 0 ? q.MaxScore : ExamScoringService.DefaultTheoryMarks;
                    row.Chosen = Shorten(a?.AnswerText, 300);

                    if (a != null && !string.IsNullOrWhiteSpace(a.AnswerText))
                    {
                        if (a.AiApproved)
                        {
                            // The mark is FinalScore, then AiSuggestedScore, then 0, clamped to
                            // the question's marks; a suggested 7 on a 5-mark question shows as 5.
                            row.Mark = Math.Clamp(a.FinalScore ?? a.AiSuggestedScore ?? 0, 0, row.MaxMarks);
                            row.TheoryStatus = "Approved";
                        }
                        else
                        {
                            // Blank or whitespace-only answers never reach here; they are shown as
                            // "No answer".
                            row.TheoryStatus = a.AiMarked ? "AI-marked, not approved" : "Not marked yet";
                        }
                    }
                    else
                    {
                        row.TheoryStatus = "No answer";
                    }
                }

                rows.Add(row);
            }

            var isLive = attempt.Status == "InProgress";

            return new JsonResult(new
            {
                attemptId = attempt.Id,
                studentName = attempt.Student.FullName,
                registrationNumber = attempt.Student.RegistrationNumber,
                examTitle = attempt.Exam.Title,
                status = isLive ? "InProgress" : "Completed",
                submitReason = attempt.SubmitReason,
                objectiveScore = isLive ? objectiveCorrect : (attempt.Score ?? objectiveCorrect),
                isLive,
                objectiveTotal = attempt.TotalQuestions ?? rows.Count(r => r.Type == "Objective"),
                theoryScore = attempt.TheoryScore,
                theoryTotal = attempt.TheoryTotal ?? rows.Where(r => r.Type == "Theory").Sum(r => r.MaxMarks),
                theoryPending = attempt.TheoryPending,
                rows,
                violations = violations.Select(v => new
                {
                    type = v.ViolationType,
                    time = LocalTime(v.Timestamp, "HH:mm:ss"),
                    details = v.Details
                })
            }, CamelCase);
        }

        // ---- Export ---------------------------------------------------------------------

        public async Task<IActionResult> OnGetExport(int examId)
        {
            // No filters are applied, so every student of the class plus anyone else with an
            // attempt is exported, in the board's sort order.
            var result = await BuildAsync(examId, null, null, null);
            if (result.Exam == null)
            {
                return NotFound();
            }

            var sb = new StringBuilder();
            sb.AppendLine("Registration Number,Full Name,Status,Ended By,Objective Score,Objective Total,Objective %,Theory Score,Theory Total,Theory Status,Violations,Start Time,End Time");

            foreach (var row in result.Rows)
            {
                // The first matching case wins: an exam without theory marks reads "No theory"
                // whatever the row's status.
                var theoryState = row.TheoryTotal <= 0 ? "No theory"
                    : row.Status == "NotStarted" ? "Not started"
                    : row.Status == "InProgress" ? "In progress"
                    : row.TheoryPending > 0 ? "Pending marking"
                    : "Marked";

                sb.AppendLine(string.Join(",",
                    Csv(row.RegistrationNumber),
                    Csv(row.FullName),
                    Csv(row.Status),
                    Csv(row.SubmitReason),
                    Csv(row.Score?.ToString()),
                    Csv(row.ObjectiveTotal > 0 ? row.ObjectiveTotal.ToString() : ""),
                    Csv(row.Score != null && row.ObjectiveTotal > 0
                        ? ExamScoringService.Percent(row.Score, row.ObjectiveTotal).ToString("0.##")
                        : ""),
                    Csv(row.TheoryScore?.ToString()),
                    Csv(row.TheoryTotal > 0 ? row.TheoryTotal.ToString() : ""),
                    Csv(theoryState),
                    Csv(row.ViolationCount.ToString()),
                    Csv(LocalTime(row.StartTime, "yyyy-MM-dd HH:mm:ss")),
                    Csv(LocalTime(row.EndTime, "yyyy-MM-dd HH:mm:ss"))));
            }

            // The UTF-8 byte-order mark is written first so spreadsheet programs read names with
            // accented letters correctly.
            var bytes = new UTF8Encoding(true).GetPreamble()
                .Concat(Encoding.UTF8.GetBytes(sb.ToString()))
                .ToArray();

            // The time stamp in the file name uses the server's local clock.
            var fileName = $"Exam_{examId}_Report_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            return File(bytes, "text/csv; charset=utf-8", fileName);
        }

        // ---- Helpers --------------------------------------------------------------------

        // Stored times are UTC but come back with Kind unspecified; mark them as UTC.
        private static DateTime? AsUtc(DateTime? value)
            => value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : null;

        /// <summary>UTC is what the database stores; local time is what a person reading
        /// the details or the CSV should see.</summary>
        private static string LocalTime(DateTime? value, string format)
        {
            // A missing time becomes an empty string, which leaves the CSV cell blank.
            if (value == null)
            {
                return "";
            }

            // The value is marked as UTC whatever its Kind, then converted with the server's time
            // zone.
            var utc = DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
            return utc.ToLocalTime().ToString(format);
        }

        /// <summary>
        /// Used for question text (160 characters) and theory answers (300 characters); null or
        /// blank input gives an empty string.
        /// </summary>
        private static string Shorten(string? text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            // Tags become spaces rather than nothing, so "<p>Hi</p><p>there</p>" ends up as "Hi
            // there" after the next step.
            var plain = Regex.Replace(text, "<[^>]*>", " ");
            plain = Regex.Replace(plain, @"\s+", " ").Trim();

            // The cut is made after cleaning, so a 200-character text becomes its first 160
            // characters plus an ellipsis.
            return plain.Length <= max ? plain : plain.Substring(0, max) + "…";
        }

        /// <summary>Escapes a CSV cell. Values starting with = + - @ are neutralised so a
        /// student cannot put a spreadsheet formula into a name.</summary>
        private static string Csv(string? value)
        {
            // Null becomes an empty cell.
            var text = value ?? "";
            // The apostrophe goes in before quoting, so "=SUM(A1)" is written as '=SUM(A1).
            if (text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0)
            {
                text = "'" + text;
            }

            // Cells with a comma, quote or line break are wrapped in quotes with inner quotes
            // doubled: a"b becomes "a""b".
            if (text.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            {
                return "\"" + text.Replace("\"", "\"\"") + "\"";
            }

            return text;
        }
    }
}
