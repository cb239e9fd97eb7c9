/*
 * Handles the admin student-history search. A GET with a search term first looks for a whole
 * registration-number match, then falls back to partial matches on registration number and names.
 * No candidates sets a not-found message, several fill Matches so one can be chosen, and exactly
 * one becomes Student. That student's finished attempts are then loaded in one projected query.
 * Each attempt becomes a StudentExamRecord, with null counts read as zero and its date converted
 * to local time, and ExamRecords keeps the query's date order.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Reports
{
    /// <summary>
    /// Admin Reports → Student history. Search a student by Registration Number (or a few
    /// name characters to get suggestions), then show every finished exam with objective
    /// and theory scores. Scores are shown exactly as recorded, nothing is altered here.
    /// </summary>
    [Authorize(Roles = "Admin")]
    public class StudentHistoryModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public StudentHistoryModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// SupportsGet lets OnGetAsync receive the term from a plain GET request, not only from a
        /// posted form.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public string? SearchTerm { get; set; }

        public Student? Student { get; set; }
        public List<Student> Matches { get; set; } = new();
        public List<StudentExamRecord> ExamRecords { get; set; } = new();
        public string? SchoolName { get; set; }
        public string? Message { get; set; }
        /// <summary>
        /// Lets the page tell the first visit with no term apart from a search that found nothing.
        /// </summary>
        public bool IsSearchExecuted { get; set; }

        public async Task OnGetAsync()
        {
            // The school name is loaded before the empty-term return, so the heading has it in
            // every case. With no school row, a fixed label is used instead.
            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            SchoolName = school?.SchoolName ?? "School Name";

            if (string.IsNullOrWhiteSpace(SearchTerm))
            {
                IsSearchExecuted = false;
                return;
            }

            IsSearchExecuted = true;
            // SQLite's LIKE ignores letter case; the term's own % and _ are escaped to match as typed.
            var term = SearchTerm.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");

            // With no wildcards in the pattern, this first query matches the whole registration
            // number. The escaping above handles backslashes first so the backslashes it adds for
            // % and _ are not escaped again; for example, 'a_1' becomes 'a\_1' and matches only a
            // literal underscore.
            var candidates = await _dbContext.Students
                .AsNoTracking()
                .Include(s => s.Class)
                .Where(s => EF.Functions.Like(s.RegistrationNumber, term, "\\"))
                .ToListAsync();

            // The search widens only when no whole registration number matched. It then looks for
            // the term inside registration number, first name, last name or full name, sorted by
            // surname. It fetches 21 rows, one more than the 20 shown, so overflow can be
            // detected.
            if (candidates.Count == 0)
            {
                candidates = await _dbContext.Students
                    .AsNoTracking()
                    .Include(s => s.Class)
                    .Where(s => EF.Functions.Like(s.RegistrationNumber, "%" + term + "%", "\\")
                             || EF.Functions.Like(s.FirstName, "%" + term + "%", "\\")
                             || EF.Functions.Like(s.LastName, "%" + term + "%", "\\")
                             || EF.Functions.Like(s.FirstName + " " + s.LastName, "%" + term + "%", "\\"))
                    .OrderBy(s => s.LastName)
                    .ThenBy(s => s.FirstName)
                    .Take(21)
                    .ToListAsync();
            }

            if (candidates.Count == 0)
            {
                Message = $"No student found matching '{SearchTerm}'. Please check the Registration Number or Name.";
                return;
            }

            // More than one candidate stops here with a pick list. A single candidate, whether
            // from the exact or the widened search, falls through and is shown directly.
            if (candidates.Count > 1)
            {
                Matches = candidates.Take(20).ToList();
                // For example, 21 fetched rows show the first 20 and ask for a narrower term,
                // while 3 rows show all three.
                Message = candidates.Count > 20
                    ? $"More than 20 students match '{SearchTerm}'. Type more of the name or the full registration number."
                    : $"{candidates.Count} students match '{SearchTerm}'. Choose one below.";
                return;
            }

            Student = candidates[0];

            // All attempts for this student, their exams and results in one query.
            var attempts = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Where(a => a.StudentId == Student.Id && a.Status != "InProgress")
                .OrderBy(a => a.EndTime ?? a.CreatedAt)
                .Select(a => new
                {
                    ExamTitle = a.Exam.Title,
                    SubjectName = a.Exam.Subject.SubjectName,
                    ClassName = a.Exam.Class.ClassName,
                    a.Score,
                    a.TotalQuestions,
                    a.TheoryScore,
                    a.TheoryTotal,
                    a.TheoryPending,
                    TakenDate = a.EndTime ?? a.CreatedAt,
                    a.SubmitReason
                })
                .ToListAsync();

            if (attempts.Count == 0)
            {
                Message = $"No finished exams found for {Student.FullName} ({Student.RegistrationNumber}).";
                return;
            }

            // A null TotalQuestions or TheoryTotal becomes 0, which marks that part as absent; an
            // attempt with TheoryTotal null gets HasTheory false and TheoryTotal 0. The percentage
            // comes from ExamScoringService.Percent, which is given the raw nullable score.
            foreach (var a in attempts)
            {
                var objTotal = a.TotalQuestions ?? 0;
                var theoTotal = a.TheoryTotal ?? 0;
                // TakenDate tags the stored date as UTC before converting it to the server's local
                // time, so an unspecified-kind value is still shifted.
                ExamRecords.Add(new StudentExamRecord
                {
                    ExamTitle = a.ExamTitle,
                    SubjectName = a.SubjectName,
                    ClassName = a.ClassName,
                    HasObjective = objTotal > 0,
                    Score = a.Score ?? 0,
                    TotalQuestions = objTotal,
                    Percentage = ExamScoringService.Percent(a.Score, objTotal),
                    HasTheory = theoTotal > 0,
                    TheoryScore = a.TheoryScore ?? 0,
                    TheoryTotal = theoTotal,
                    TheoryPending = a.TheoryPending,
                    TakenDate = DateTime.SpecifyKind(a.TakenDate, DateTimeKind.Utc).ToLocalTime(),
                    SubmitReason = a.SubmitReason
                });
            }
        }

        /// <summary>
        /// Holds one finished attempt as a display row. Its counts are never null because the loop
        /// maps missing values to 0.
        /// </summary>
        public class StudentExamRecord
        {
            public string ExamTitle { get; set; } = string.Empty;
            public string SubjectName { get; set; } = string.Empty;
            public string ClassName { get; set; } = string.Empty;
            public bool HasObjective { get; set; }
            public int Score { get; set; }
            public int TotalQuestions { get; set; }
            public decimal Percentage { get; set; }
            public bool HasTheory { get; set; }
            public int TheoryScore { get; set; }
            public int TheoryTotal { get; set; }
            public int TheoryPending { get; set; }
            public DateTime? TakenDate { get; set; }
            public string? SubmitReason { get; set; }
        }
    }
}
