/*
 * Builds an admin-only report of the proctoring violations students triggered in one chosen exam.
 * OnGetAsync fills the exam dropdown and school name on every request. When a positive ExamId
 * arrives, it calls LoadViolations, which reads the exam header, the exam's attempts and all of
 * its violations. The violations are grouped by attempt in memory, and each student with at least
 * one violation gets a summary row. Rows are sorted so the highest violation totals come first.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CBT_Application.Pages.Reports
{
    [Authorize(Roles = "Admin")]
    public class ViolationsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public ViolationsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        // This is the Inspected Exam
        [BindProperty(SupportsGet = true)]
        public int? ExamId { get; set; }

        // Exams for the dropdown
        public List<Exam> Exams { get; set; } = new();

        // Dropdown List
        public SelectList ExamList { get; set; } = default!;

        // Header Data
        public string ExamTitle { get; set; }
        public string SubjectName { get; set; }
        public string ClassName { get; set; }
        public string SchoolName { get; set; }

        // Stats
        public int TotalStudentsWithViolations { get; set; }

        /// <summary>
        /// One report row per attempt that has violations; the five category counts always add up
        /// to TotalViolations because Other is computed as the remainder.
        /// </summary>
        public class StudentViolationDto
        {
            public string RegistrationNumber { get; set; } = string.Empty;
            public string FullName { get; set; } = string.Empty;
            public string? ImagePath { get; set; }
            public bool AutoSubmitted { get; set; }

            public int TotalViolations { get; set; }
            public int TabSwitches { get; set; }
            public int Shortcuts { get; set; }
            public int CopyPaste { get; set; }
            public int Navigation { get; set; }
            public int Other { get; set; }

            public List<ViolationDetail> Details { get; set; } = new();
        }

        /// <summary>
        /// A single recorded violation shown in a student's detail list, with its time already
        /// converted to server local time.
        /// </summary>
        public class ViolationDetail
        {
            public string ViolationType { get; set; } = string.Empty;
            public DateTime Timestamp { get; set; }
            public string? Details { get; set; }
        }

        public List<StudentViolationDto> ViolationList { get; set; } = new();

        public async Task OnGetAsync()
        {
            // 1. Load Exams for Dropdown
            Exams = await _dbContext.Exams
                .AsNoTracking()
                .Include(e => e.Subject)
                .Include(e => e.Class)
                .OrderByDescending(e => e.CreatedAt)
                .ToListAsync();
            // Id becomes the option value and Title the text; passing ExamId preselects the
            // inspected exam so the dropdown keeps its choice after the page reloads.
            ExamList = new SelectList(Exams, "Id", "Title", ExamId);

            // 2. School Header Info
            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            // Uses whichever school row the query returns first, or the placeholder text when the
            // table is empty.
            SchoolName = school?.SchoolName ?? "School Name";

            // 3. Only load violations if an exam is selected
            if (ExamId != null && ExamId.Value > 0)
            {
                await LoadViolations(ExamId.Value);
            }
        }

        private async Task LoadViolations(int examId)
        {
            // Get Exam Info
            var exam = await _dbContext.Exams
                .AsNoTracking()
                .Include(e => e.Subject)
                .Include(e => e.Class)
                .FirstOrDefaultAsync(e => e.Id == examId);

            // An unknown exam id leaves the header fields null and ViolationList empty, so the
            // page shows no report for it.
            if (exam == null) return;

            ExamTitle = exam.Title;
            SubjectName = exam.Subject.SubjectName;
            ClassName = exam.Class.ClassName;

            // Load Students and Violations
            var attempts = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Include(a => a.Student)
                .Where(a => a.ExamId == examId)
                .ToListAsync();

            // Filtering through the attempt navigation lets the database do the join, so every
            // violation of the exam comes back in one query instead of one query per attempt.
            var violationsData = await _dbContext.Violations
                .AsNoTracking()
                .Where(v => v.ExamAttempt.ExamId == examId)
                .OrderBy(v => v.Timestamp)
                .ToListAsync();

            // Indexing a lookup with a key it lacks returns an empty sequence rather than
            // throwing, so attempts without violations reach the Count check below.
            var studentViolationsLookup = violationsData.ToLookup(v => v.AttemptId);

            var list = new List<StudentViolationDto>();

            foreach (var attempt in attempts)
            {
                var violations = studentViolationsLookup[attempt.Id].ToList();

                if (violations.Count == 0) continue;

                int tabSwitches = CountViolations(violations, new[] { "TabSwitch", "Minimize" });
                int shortcuts = CountViolations(violations, new[] { "KeyboardShortcut" });
                int copyPaste = CountViolations(violations, new[] { "CopyAttempt", "PasteAttempt" });
                int navigation = CountViolations(violations, new[] { "NavigationAttempt" });
                // Other is the remainder: for example, 10 violations with 3 tab switches, 2
                // shortcuts, 1 copy or paste and 0 navigation give 4 other. Type names match
                // exactly and case-sensitively, so unlisted or differently cased types land here.
                int others = violations.Count - tabSwitches - shortcuts - copyPaste - navigation;

                // AutoSubmitted is true only when SubmitReason is exactly "Violations". Detail
                // timestamps are treated as UTC, shifted to the server's local zone and listed
                // newest first.
                list.Add(new StudentViolationDto
                {
                    RegistrationNumber = attempt.Student.RegistrationNumber,
                    FullName = attempt.Student.FullName,
                    ImagePath = attempt.Student.ImagePath,
                    AutoSubmitted = (attempt.SubmitReason == "Violations"),
                    TotalViolations = violations.Count,
                    TabSwitches = tabSwitches,
                    Shortcuts = shortcuts,
                    CopyPaste = copyPaste,
                    Navigation = navigation,
                    Other = others,
                    Details = violations.Select(v => new ViolationDetail
                    {
                        ViolationType = v.ViolationType,
                        Timestamp = DateTime.SpecifyKind(v.Timestamp, DateTimeKind.Utc).ToLocalTime(),
                        Details = v.Details
                    })
                    .OrderByDescending(d => d.Timestamp)
                    .ToList()
                });
            }

            // OrderByDescending is stable, so students with equal totals keep the order in which
            // their attempts were loaded.
            ViolationList = list.OrderByDescending(v => v.TotalViolations).ToList();
            TotalStudentsWithViolations = ViolationList.Count;
        }

        /// <summary>
        /// Counts the entries whose type appears in the given set, scanning the whole list on each
        /// call.
        /// </summary>
        private static int CountViolations(List<Models.Violation> violations, string[] types)
        {
            return violations.Count(v => types.Contains(v.ViolationType));
        }
    }
}
