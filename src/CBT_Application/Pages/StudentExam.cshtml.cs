using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;
using System.Text.Json;

namespace CBT_Application.Pages
{
    [Authorize(AuthenticationSchemes = "StudentCookie", Roles = "Student")]
    public class StudentExamModel : PageModel
    {
        // ------------------------------------------------------------------
        // Endpoints driven by fetch() from the exam page:
        //
        //   OnPostSaveAnswer(dto)   -> body JSON { questionId, selectedOption, answerText }
        //                              -> JSON    { success: true, answered: <int> }
        //
        //   OnPostPing              -> (no body)
        //                              -> JSON    { success: true, remainingSeconds: <int> }
        //
        //   OnPostSubmitExam(answersJson) -> form post (auto-submit posts here)
        //                              -> Redirect -> StudentExamResults
        //
        //   OnPostLogViolation(dto) -> body JSON { examId, violationType, details }
        //                              -> JSON    { success, violationNumber } or
        //                                         { success, autoSubmitted, redirect, message }
        //
        // JSON responses carry an `error` code when success is false:
        //   NOT_LOGGED_IN · BAD_REQUEST · NO_ATTEMPT · FINISHED · BAD_QUESTION ·
        //   BAD_OPTION · SERVER_ERROR
        //
        // Exam deadline is always derived from the server: StartTime (or CreatedAt) + Exam.DurationMinutes.
        // ------------------------------------------------------------------

        /// <summary>A violation ends the exam after this many new (logged) incidents.</summary>
        private const int MaxViolations = 3;

        /// <summary>Server-side cap on stored text answers (also limited by the DB column).</summary>
        private const int MaxAnswerLength = 20000;

        /// <summary>Upper bound on bulk catch-up answers accepted in one submit request.</summary>
        private const int MaxBulkAnswers = 1000;

        private readonly ApplicationDbContext _dbContext;
        private readonly ExamScoringService _scoring;
        private readonly ILogger<StudentExamModel> _logger;

        // Safe DTO to prevent sensitive field exposure
        public class QuestionDto
        {
            public int Id { get; set; }
            public string QuestionText { get; set; } = string.Empty;
            public string? ImagePath { get; set; }
            public string QuestionType { get; set; } = string.Empty;
            public string? OptionA { get; set; }
            public string? OptionB { get; set; }
            public string? OptionC { get; set; }
            public string? OptionD { get; set; }
            public int? GroupId { get; set; }
            public bool IsReference { get; set; }
        }

        public List<QuestionDto> Questions { get; set; } = new List<QuestionDto>();
        public List<StudentAnswerDto> StudentAnswerDtos { get; set; } = new List<StudentAnswerDto>();

        // Answers already saved for this attempt
        public List<StudentAnswer> StudentAnswers { get; set; } = new List<StudentAnswer>();

        // DTO for safe answer binding
        public class StudentAnswerDto
        {
            public int QuestionId { get; set; }
            public string? SelectedOption { get; set; }
            public string? AnswerText { get; set; }
        }

        public class SaveAnswerDto
        {
            public int QuestionId { get; set; }
            public string? SelectedOption { get; set; }
            public string? AnswerText { get; set; }
            public int ExamId { get; set; }
        }

        public class LogViolationDto
        {
            public string? ViolationType { get; set; }
            public string? Details { get; set; }
            public int ExamId { get; set; }
        }

        public StudentExamModel(ApplicationDbContext dbContext, ExamScoringService scoring, ILogger<StudentExamModel> logger)
        {
            _dbContext = dbContext;
            _scoring = scoring;
            _logger = logger;
        }

        // ----------------------------------------------------------------
        // Page properties bound via [BindProperty(SupportsGet = true)] or query string
        // ----------------------------------------------------------------
        [BindProperty(SupportsGet = true)]
        public int ExamId { get; set; }

        // ----------------------------------------------------------------
        // Page data
        // ----------------------------------------------------------------
        public Exam Exam { get; set; } = null!;
        public Student Student { get; set; } = null!;
        public ExamAttempt Attempt { get; set; } = null!;
        public string SchoolName { get; set; }

        /// <summary>Seconds left on the server clock at load time (bootstrap only; client counts down afterwards).</summary>
        public int RemainingSeconds { get; set; }

        public int AnsweredCount { get; set; }

        private void ShuffleList<T>(IList<T> list, Random rng)
        {
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                (list[k], list[n]) = (list[n], list[k]);
            }
        }

        // ------------------------------------------------------------------
        // GET  –  https://localhost:PORT/StudentExam?ExamId=5
        // ------------------------------------------------------------------
        public async Task<IActionResult> OnGetAsync()
        {
            if (ExamId == 0) return RedirectToPage("/StudentDashboard");
            if (!TryGetStudentId(out int studentId)) return RedirectToPage("/StudentLogin");

            Student = await _dbContext.Students.Include(s => s.Class)
                                               .FirstOrDefaultAsync(s => s.Id == studentId);
            if (Student == null) return RedirectToPage("/StudentLogin");

            Exam = await _dbContext.Exams.Include(e => e.Subject)
                                          .FirstOrDefaultAsync(e => e.Id == ExamId);
            if (Exam == null || Exam.ClassId != Student.ClassId) return RedirectToPage("/StudentDashboard");

            var attempt = await _dbContext.ExamAttempts
                .FirstOrDefaultAsync(a => a.ExamId == ExamId && a.StudentId == studentId);

            Attempt = attempt!;

            // A graded attempt goes to results before the IsActive check, so a stopped exam still
            // shows finished results.
            if (Attempt != null && Attempt.Status != "InProgress")
                return RedirectToPage("/StudentExamResults", new { attemptId = Attempt.Id });

            // A stopped exam never creates an attempt. An open attempt is graded as ExamStopped
            // before the student can see any questions.
            if (!Exam.IsActive)
            {
                if (Attempt == null) return RedirectToPage("/StudentDashboard");
                await _scoring.GradeAttemptAsync(Attempt.Id, "ExamStopped");
                return RedirectToPage("/StudentExamResults", new { attemptId = Attempt.Id });
            }

            // An attempt is created only after every rejection path above, so merely visiting a
            // stopped or foreign exam leaves no row behind.
            Attempt ??= await GetOrCreateAttemptAsync(studentId);
            var attemptId = Attempt.Id;

            // ---- Deadline: the single source of truth for the countdown ----
            var now = DateTime.UtcNow;
            var deadline = ExamScoringService.DeadlineUtc(Attempt.StartTime, Attempt.CreatedAt, Exam.DurationMinutes);

            if (now >= deadline)
            {
                await _scoring.GradeAttemptAsync(attemptId, "TimeUp", deadline);
                return RedirectToPage("/StudentExamResults", new { attemptId });
            }

            // Ceiling: a student shown 300s hits the server's clock right at :00,
            // never early – no submitted-too-late races.
            RemainingSeconds = Math.Max(1, (int)Math.Ceiling((deadline - now).TotalSeconds));

            // Open attempts remain cleanup candidates until the student submits.
            await TouchAsync(attemptId, now);

            // ---- Questions: grouped questions stay together, group order shuffled per student ----
            var query = _dbContext.Questions.AsNoTracking().Where(q => q.SubjectId == Exam.SubjectId);
            if (!string.IsNullOrEmpty(Exam.QuestionTypeFilter))
                query = query.Where(q => q.QuestionType == Exam.QuestionTypeFilter);

            var questions = await query.OrderBy(q => q.QuestionNumber).ToListAsync();

            // Ungrouped questions are keyed by their negated Id, so each one forms its own
            // single-question group. These keys cannot collide with real groups as long as group
            // ids are not negative.
            var groups = questions.GroupBy(q => q.GroupId ?? -q.Id).ToList();
            // The seed is fixed per student and exam, so a reload shows the same order. For
            // example, student 3 in exam 5 gets seed 8, and so does student 5 in exam 3.
            var rng = new Random(studentId + ExamId);
            // This is a Fisher–Yates pass over whole groups, walking down from the end. Each swap
            // partner j is drawn from [0, i], so members of a group are never split apart.
            for (var i = groups.Count - 1; i > 0; i--)
            {
                var j = rng.Next(i + 1);
                (groups[i], groups[j]) = (groups[j], groups[i]);
            }

            var ordered = new List<Question>();
            foreach (var group in groups)
                ordered.AddRange(group.OrderBy(q => q.QuestionNumber).ToList());

            this.Questions = ordered.Select(q => new QuestionDto
            {
                Id = q.Id,
                QuestionText = q.QuestionText,
                ImagePath = q.ImagePath,
                QuestionType = q.QuestionType,
                OptionA = q.OptionA,
                OptionB = q.OptionB,
                OptionC = q.OptionC,
                OptionD = q.OptionD,
                GroupId = q.GroupId,
                IsReference = q.IsReference
            }).ToList();

            this.StudentAnswers = await _dbContext.StudentAnswers.AsNoTracking()
                .Where(a => a.AttemptId == attemptId)
                .ToListAsync();

            StudentAnswerDtos = StudentAnswers.Select(a => new StudentAnswerDto
            {
                QuestionId = a.QuestionId,
                SelectedOption = a.SelectedOption,
                AnswerText = a.AnswerText
            }).ToList();

            // Whitespace-only values are not counted here. CountAnsweredAsync excludes only null
            // and empty strings.
            AnsweredCount = StudentAnswers.Count(a =>
                !string.IsNullOrWhiteSpace(a.SelectedOption) || !string.IsNullOrWhiteSpace(a.AnswerText));

            // ---- School name ----
            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            // The first School row is used. The placeholder text appears when none exists.
            SchoolName = school?.SchoolName ?? "School Name";

            return Page();
        }

        // ------------------------------------------------------------------
        // POST  –  SaveAnswer  (live autosave on selection, fetch + antiforgery header)
        // ------------------------------------------------------------------
        // Body DTO:  { questionId, selectedOption, answerText }
        public async Task<IActionResult> OnPostSaveAnswer([FromBody] SaveAnswerDto dto)
        {
            try
            {
                // dto is null when the body is missing or is not JSON that binds to SaveAnswerDto.
                if (dto == null) return Fail("BAD_REQUEST");
                if (!TryGetStudentId(out int studentId)) return Fail("NOT_LOGGED_IN", "Please log in again.");

                // The attempt is found through the page's bound ExamId and the student claim.
                // dto.ExamId is not consulted.
                var (attempt, error) = await LoadLiveAttemptAsync(studentId);
                if (error != null) return error;

                var failure = await UpsertAnswerAsync(attempt!.Id, attempt.Exam, dto.QuestionId, dto.SelectedOption, dto.AnswerText);
                if (failure != null) return Fail(failure);

                // Refresh activity so the background sweeper does not treat a
                // student who is actively typing as abandoned.
                await TouchAsync(attempt.Id, DateTime.UtcNow);

                var answered = await CountAnsweredAsync(attempt.Id);
                return new JsonResult(new { success = true, answered });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SaveAnswer failed for exam {ExamId}.", ExamId);
                return Fail("SERVER_ERROR", "Could not save your answer. Please try again.");
            }
        }

        // ------------------------------------------------------------------
        // POST  –  Ping  (client heartbeat while the exam is open)
        // ------------------------------------------------------------------
        // Returns:   { success: true, remainingSeconds: <ceil(deadline - now)> }
        // The client recalibrates any drifted countdown from remainingSeconds.
        public async Task<IActionResult> OnPostPing()
        {
            try
            {
                if (!TryGetStudentId(out var studentId)) return Fail("NOT_LOGGED_IN", "Please log in again.");

                var (attempt, error) = await LoadLiveAttemptAsync(studentId);
                if (error != null) return error;

                var now = DateTime.UtcNow;
                var deadline = ExamScoringService.DeadlineUtc(attempt!.StartTime, attempt.CreatedAt, attempt.Exam.DurationMinutes);
                await TouchAsync(attempt.Id, now);

                // Requests inside the grace window after the deadline still reach this point.
                // Remaining is clamped to 0 there instead of going negative.
                var remaining = Math.Max(0, (int)Math.Ceiling((deadline - now).TotalSeconds));
                return new JsonResult(new { success = true, remainingSeconds = remaining });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ping failed for exam {ExamId}.", ExamId);
                return Fail("SERVER_ERROR");
            }
        }

        // ------------------------------------------------------------------
        // POST  –  SubmitExam  (final answers, auto-submit on timeout or violations)
        // ------------------------------------------------------------------
        // Form field:   answersJson = JSON array of { questionId, selectedOption, answerText }
        //               (populated by the client form on a manual submit; absent for auto-submits,
        //                which rely on the answers already saved by OnPostSaveAnswer)
        // Returns:   Redirect -> StudentExamResults
        public async Task<IActionResult> OnPostSubmitExam(string answersJson)
        {
            // This check sits outside the try block, so a missing claim redirects to login instead
            // of being logged as a failure.
            if (!TryGetStudentId(out int studentId)) return RedirectToPage("/StudentLogin");

            try
            {
                var attempt = await _dbContext.ExamAttempts
                    .AsNoTracking()
                    .Include(a => a.Exam)
                    .FirstOrDefaultAsync(a => a.ExamId == ExamId && a.StudentId == studentId);

                if (attempt == null) return RedirectToPage("/StudentDashboard");

                // Already graded (double-submit / manual + auto racing) -> just show results.
                if (attempt.Status != "InProgress")
                    return RedirectToPage("/StudentExamResults", new { attemptId = attempt.Id });

                var now = DateTime.UtcNow;
                var deadline = ExamScoringService.DeadlineUtc(attempt.StartTime, attempt.CreatedAt, attempt.Exam.DurationMinutes);

                // Bulk answers, but never trust them once the exam is stopped or past the server deadline (small skew grace).
                var incoming = ParseAnswers(answersJson);
                // Bulk answers are written only while the exam is active and no later than
                // deadline + DeadlineGraceSeconds. Otherwise only autosaved answers are graded.
                if (incoming != null && attempt.Exam.IsActive && now <= deadline.AddSeconds(ExamScoringService.DeadlineGraceSeconds))
                    await SaveBulkAnswersAsync(attempt.Id, attempt.Exam, incoming);

                // Any submit arriving from 5 s before the deadline onward is labelled TimeUp
                // rather than Manual.
                var timeUp = now >= deadline.AddSeconds(-5);

                await _scoring.GradeAttemptAsync(attempt.Id,
                    !attempt.Exam.IsActive ? "ExamStopped" : timeUp ? "TimeUp" : "Manual",
                    now > deadline ? deadline : null);

                return RedirectToPage("/StudentExamResults", new { attemptId = attempt.Id });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "SubmitExam failed for exam {ExamId}, student {StudentId}.", ExamId, studentId);
                // On failure the exam page reloads. Answers already autosaved stay in place.
                return RedirectToPage("/StudentExam", new { ExamId });
            }
        }

        // ------------------------------------------------------------------
        // POST  –  LogViolation  (security events, auto-submit at MaxViolations)
        // ------------------------------------------------------------------
        // Body DTO:  { examId, violationType, details }
        // Returns:   { success, violationNumber: <violations logged since Attempt.ViolationBaseline> }
        //            Every violation is recorded; once that count reaches MaxViolations
        //            the attempt is graded and the response carries autoSubmitted,
        //            a redirect to the results page and a message instead.
        public async Task<IActionResult> OnPostLogViolation([FromBody] LogViolationDto dto)
        {
            try
            {
                if (!TryGetStudentId(out int studentId)) return Fail("NOT_LOGGED_IN", "Please log in again.");

                var (attempt, error) = await LoadLiveAttemptAsync(studentId);
                if (error != null) return error;

                // Truncate passes null through, so a missing type becomes "Unknown". The lengths
                // are cut at 50 and 500 UTF-16 characters.
                _dbContext.Violations.Add(new Violation
                {
                    AttemptId = attempt!.Id,
                    ViolationType = Truncate(dto?.ViolationType, 50) ?? "Unknown",
                    Timestamp = DateTime.UtcNow,
                    Details = Truncate(dto?.Details, 500)
                });
                await _dbContext.SaveChangesAsync();

                // The new violation is saved before counting, so the count includes it.
                var violationNumber = await _dbContext.Violations.CountAsync(v => v.AttemptId == attempt.Id);
                // Only violations above ViolationBaseline count. For example, baseline 2 and 5
                // stored rows give 3, which triggers auto-submit.
                var loggedThisAttempt = violationNumber - attempt.ViolationBaseline;

                // This uses >= rather than ==, so concurrent posts that push the count past the
                // limit still end the exam.
                if (loggedThisAttempt >= MaxViolations)
                {
                    await _scoring.GradeAttemptAsync(attempt.Id, "Violations");
                    return new JsonResult(new
                    {
                        success = true,
                        autoSubmitted = true,
                        redirect = Url.Page("/StudentExamResults", new { attemptId = attempt.Id }),
                        message = "Too many violations. Exam auto-submitted."
                    });
                }

                return new JsonResult(new
                {
                    success = true,
                    violationNumber = loggedThisAttempt
                });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "LogViolation failed for exam {ExamId}.", ExamId);
                return Fail("SERVER_ERROR");
            }
        }

        // ==================================================================
        // Layer helpers
        // ==================================================================

        private bool TryGetStudentId(out int studentId)
        {
            // studentId is 0 whenever this returns false, meaning the claim is missing or not an
            // integer.
            studentId = 0;
            var claim = User.FindFirst("StudentId");
            return claim != null && int.TryParse(claim.Value, out studentId);
        }

        /// <summary>
        /// message is serialized as null when omitted. The client should branch on error, not on
        /// message.
        /// </summary>
        private static IActionResult Fail(string code, string? message = null)
            => new JsonResult(new { success = false, error = code, message });

        private IActionResult Finished(int attemptId)
            => new JsonResult(new
            {
                success = false,
                error = "FINISHED",
                redirect = Url.Page("/StudentExamResults", new { attemptId })
            });

        private static string? Truncate(string? value, int max)
            => value == null ? null : (value.Length <= max ? value : value.Substring(0, max));

        /// <summary>
        /// ExecuteUpdateAsync issues a direct UPDATE. It bypasses the change tracker, so it never
        /// saves other pending entity changes. A missing attempt simply updates zero rows.
        /// </summary>
        private async Task TouchAsync(int attemptId, DateTime now)
            => await _dbContext.ExamAttempts.Where(a => a.Id == attemptId)
                .ExecuteUpdateAsync(s => s.SetProperty(a => a.LastActivity, now));

        private Task<int> CountAnsweredAsync(int attemptId)
            => _dbContext.StudentAnswers.CountAsync(a => a.AttemptId == attemptId &&
                ((a.SelectedOption != null && a.SelectedOption != "") ||
                 (a.AnswerText != null && a.AnswerText != "")));

        /// <summary>
        /// The student's LIVE attempt for this exam, or a ready-made error result:
        /// missing attempt, already graded, deadline passed (grades it right away),
        /// or exam deactivated by staff. Auto-submits happen at the deadline whether
        /// or not the client ever gets a chance to post.
        /// </summary>
        private async Task<(ExamAttempt? Attempt, IActionResult? Error)> LoadLiveAttemptAsync(int studentId)
        {
            // The attempt is untracked. Callers read its fields but any change to it is never
            // saved.
            var attempt = await _dbContext.ExamAttempts.AsNoTracking()
                .Include(a => a.Exam)
                .FirstOrDefaultAsync(a => a.ExamId == ExamId && a.StudentId == studentId);

            if (attempt == null) return (null, Fail("NO_ATTEMPT"));
            // Status is checked first, then the deadline, then IsActive. A timed-out attempt on a
            // stopped exam is therefore graded TimeUp here, while OnGetAsync checks IsActive first
            // and would grade it ExamStopped.
            if (attempt.Status != "InProgress") return (null, Finished(attempt.Id));

            var now = DateTime.UtcNow;
            var deadline = ExamScoringService.DeadlineUtc(attempt.StartTime, attempt.CreatedAt, attempt.Exam.DurationMinutes);

            // Grace past the deadline so fetch/network delay doesn't cost honest answers.
            if (now > deadline.AddSeconds(ExamScoringService.DeadlineGraceSeconds))
            {
                await _scoring.GradeAttemptAsync(attempt.Id, "TimeUp", deadline);
                return (null, Finished(attempt.Id));
            }

            if (!attempt.Exam.IsActive)
            {
                await _scoring.GradeAttemptAsync(attempt.Id, "ExamStopped");
                return (null, Finished(attempt.Id));
            }

            return (attempt, null);
        }

        /// <summary>A brand-new attempt; if a concurrent request already created one, that one is returned.</summary>
        private async Task<ExamAttempt> GetOrCreateAttemptAsync(int studentId)
        {
            // StartTime and CreatedAt get the same instant, so the deadline does not depend on
            // which one DeadlineUtc uses.
            var now = DateTime.UtcNow;
            var attempt = new ExamAttempt
            {
                ExamId = ExamId,
                StudentId = studentId,
                Status = "InProgress",
                StartTime = now,
                CreatedAt = now,
                LastActivity = now
            };

            _dbContext.ExamAttempts.Add(attempt);
            try
            {
                await _dbContext.SaveChangesAsync();
                return attempt;
            }
            catch (DbUpdateException)
            {
                // The failed entity is detached so later SaveChanges calls on this context do not
                // try to insert it again.
                _dbContext.Entry(attempt).State = EntityState.Detached;
                var existing = await _dbContext.ExamAttempts.FirstOrDefaultAsync(a => a.ExamId == ExamId && a.StudentId == studentId);
                // If no row exists, the error was not a lost race, so the original exception is
                // rethrown.
                if (existing == null) throw;
                return existing;
            }
        }

        /// <summary>
        /// Validates and stores one answer. A question only counts if it belongs
        /// to the exam's subject and the exam's question-type filter;
        /// stems can never be answered. Returns an error code or null.
        /// </summary>
        private async Task<string?> UpsertAnswerAsync(int attemptId, Exam exam, int questionId, string? selectedOption, string? answerText)
        {
            var subjectId = exam.SubjectId;
            var typeFilter = exam.QuestionTypeFilter;

            // Reference stems and questions from other subjects both come back as BAD_QUESTION.
            var query = _dbContext.Questions.AsNoTracking()
                .Where(q => q.Id == questionId && q.SubjectId == subjectId && !q.IsReference);
            if (!string.IsNullOrEmpty(typeFilter))
                query = query.Where(q => q.QuestionType == typeFilter);

            var q = await query
                .Select(q => new { q.QuestionType })
                .FirstOrDefaultAsync();

            if (q == null) return "BAD_QUESTION";

            // The type match ignores case. Any type other than Objective is stored as free text.
            var isObjective = string.Equals(q.QuestionType, "Objective", StringComparison.OrdinalIgnoreCase);

            string? normalizedOption = null;
            string? normalizedText = null;

            if (isObjective)
            {
                // For example, " b " becomes "B". An empty or blank option becomes null, which
                // clears the answer. Only A–D are accepted.
                var opt = selectedOption?.Trim().ToUpperInvariant();
                normalizedOption = string.IsNullOrEmpty(opt) ? null : opt;
                if (normalizedOption != null && normalizedOption != "A" && normalizedOption != "B" &&
                    normalizedOption != "C" && normalizedOption != "D")
                    return "BAD_OPTION";
            }
            else
            {
                // For text questions the selected option is discarded and stored as null. For
                // objective questions the text is stored as null.
                normalizedText = Truncate(answerText, MaxAnswerLength);
            }

            // Upsert that survives a lost race (UNIQUE(AttemptId, QuestionId)):
            // find-or-update; if another request inserts the row in between,
            // the retry path updates it instead.
            for (var retry = 0; retry < 3; retry++)
            {
                try
                {
                    var existing = await _dbContext.StudentAnswers
                        .FirstOrDefaultAsync(a => a.AttemptId == attemptId && a.QuestionId == questionId);

                    if (existing != null)
                    {
                        // A new answer voids any standing AI marking for this row.
                        if (!isObjective &&
                            !string.Equals(existing.AnswerText, normalizedText, StringComparison.Ordinal))
                        {
                            existing.AiMarked = false;
                            existing.AiApproved = false;
                            existing.AiSuggestedScore = null;
                            existing.AiFeedback = null;
                            existing.FinalScore = null;
                        }

                        existing.SelectedOption = normalizedOption;
                        existing.AnswerText = normalizedText;
                        existing.AnsweredAt = DateTime.UtcNow;
                    }
                    else
                    {
                        _dbContext.StudentAnswers.Add(new StudentAnswer
                        {
                            AttemptId = attemptId,
                            QuestionId = questionId,
                            SelectedOption = normalizedOption,
                            AnswerText = normalizedText,
                            IsCorrect = false,
                            AnsweredAt = DateTime.UtcNow
                        });
                    }

                    await _dbContext.SaveChangesAsync();
                    return null;
                }
                catch (DbUpdateException) when (retry < 2)
                {
                    // Clearing drops the failed insert so the next lookup sees the row the other
                    // request inserted.
                    _dbContext.ChangeTracker.Clear();
                }
            }

            return "SERVER_ERROR";
        }

        /// <summary>Loads and safely parses the [FromForm] string. Null when missing or malformed.</summary>
        private static List<SaveAnswerDto>? ParseAnswers(string? json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try
            {
                // Case-insensitive names let camelCase keys from the client bind. A JSON literal
                // null deserializes to a null list, which the caller also skips.
                return JsonSerializer.Deserialize<List<SaveAnswerDto>>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (JsonException)
            {
                return null; // fall back to whatever OnPostSaveAnswer already stored
            }
        }

        /// <summary>Catch-up answers (e.g. after an expired session whose remaining answers were never posted).</summary>
        private async Task SaveBulkAnswersAsync(int attemptId, Exam exam, List<SaveAnswerDto> answers)
        {
            // If duplicate rows exist for a question, the one with the highest Id is taken as
            // current.
            var stored = (await _dbContext.StudentAnswers.AsNoTracking()
                    .Where(a => a.AttemptId == attemptId).ToListAsync())
                .GroupBy(a => a.QuestionId)
                .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.Id).First());

            // Entries beyond MaxBulkAnswers are ignored without error.
            foreach (var a in answers.Take(MaxBulkAnswers))
            {
                // Options are compared trimmed and case-insensitively. Text is compared exactly,
                // with null and "" treated as equal.
                if (stored.TryGetValue(a.QuestionId, out var s) &&
                    string.Equals(s.SelectedOption?.Trim(), a.SelectedOption?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(s.AnswerText ?? "", a.AnswerText ?? "", StringComparison.Ordinal))
                {
                    continue; // already stored (autosave got there first)
                }

                // Per-entry error codes are not surfaced. A bad question or option leaves that
                // entry unsaved and the loop moves on.
                await UpsertAnswerAsync(attemptId, exam, a.QuestionId, a.SelectedOption, a.AnswerText);
            }
        }
    }
}
