/*
 * Builds an admin-only report that summarises one class's results in one subject. A GET first
 * fills the class and subject drop-downs and the school name. When both a positive ClassId and a
 * positive SubjectId come from the query string, it loads the statistics. Each student's finished
 * attempts are averaged into one percentage first. The averages, pass rate and five-band
 * distribution are all computed over those per-student figures. A separate JSON handler returns a
 * class's subjects so the subject list can be refilled when the class changes.
 */
using System.Security.Claims;
using CBT_Application.Data;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace CBT_Application.Pages.Reports
{
    [Authorize(Roles = "Admin")]
    public class ClassSummaryModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public ClassSummaryModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Bound from the query string on GET as well as on POST, so the filter choices survive a
        /// reload and can be linked to directly.
        /// </summary>
        [BindProperty(SupportsGet = true)]
        public int? ClassId { get; set; }

        [BindProperty(SupportsGet = true)]
        public int? SubjectId { get; set; }

        /// <summary>
        /// Always assigned in OnGetAsync before the page renders.
        /// </summary>
        public SelectList ClassList { get; set; } = default!;
        public SelectList SubjectList { get; set; } = default!;

        public string SchoolName { get; set; } = default!;
        public string ClassName { get; set; } = default!;
        public string SubjectName { get; set; } = default!;

        public int TotalStudents { get; set; }
        public int StudentsWithAttempts { get; set; }
        public int ExamsCounted { get; set; }

        /// <summary>
        /// Stay at zero when no student has a counted attempt, because LoadSummaryAsync only sets
        /// them in that case.
        /// </summary>
        public decimal AverageScore { get; set; }
        public decimal HighestScore { get; set; }
        public decimal LowestScore { get; set; }
        public decimal PassRate { get; set; }

        /// <summary>
        /// Counts of students per band of their average percentage; the upper bound of each band is
        /// inclusive.
        /// </summary>
        public int Dist_0_20 { get; set; }
        public int Dist_21_40 { get; set; }
        public int Dist_41_60 { get; set; }
        public int Dist_61_80 { get; set; }
        public int Dist_81_100 { get; set; }

        public async Task OnGetAsync()
        {
            var classes = await _dbContext.Classes
                .AsNoTracking()
                .OrderBy(c => c.ClassName)
                .ToListAsync();

            // Passing ClassId as the selected value keeps the current choice highlighted in the
            // drop-down.
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            // With a class chosen, only that class's subjects are offered; otherwise every subject
            // is listed.
            if (ClassId.HasValue && ClassId.Value > 0)
            {
                var subjects = await _dbContext.Subjects
                    .AsNoTracking()
                    .Where(s => s.ClassId == ClassId.Value)
                    .OrderBy(s => s.SubjectName)
                    .ToListAsync();

                SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
            }
            else
            {
                var subjects = await _dbContext.Subjects
                    .AsNoTracking()
                    .OrderBy(s => s.SubjectName)
                    .ToListAsync();

                SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
            }

            // Takes whichever school row comes first and falls back to a fixed label when the
            // table is empty.
            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            SchoolName = school?.SchoolName ?? "School Name";

            // The summary is skipped unless both filters hold positive ids, leaving every
            // statistic at its default.
            if (ClassId.HasValue && ClassId.Value > 0 && SubjectId.HasValue && SubjectId.Value > 0)
            {
                await LoadSummaryAsync(ClassId.Value, SubjectId.Value);
            }
        }

        private async Task LoadSummaryAsync(int classId, int subjectId)
        {
            var classEntity = await _dbContext.Classes
                .AsNoTracking()
                .FirstOrDefaultAsync(c => c.Id == classId);

            var subjectEntity = await _dbContext.Subjects
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == subjectId);

            ClassName = classEntity?.ClassName ?? "Unknown Class";
            SubjectName = subjectEntity?.SubjectName ?? "Unknown Subject";

            // Counts every student enrolled in the class, including those with no attempts.
            TotalStudents = await _dbContext.Students
                .Where(s => s.ClassId == classId)
                .CountAsync();

            // Leaves out attempts still in progress and attempts with no questions.
            var attempts = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Where(a =>
                    a.Exam.ClassId == classId &&
                    a.Exam.SubjectId == subjectId &&
                    a.Status != "InProgress" &&
                    a.TotalQuestions > 0)
                .Select(a => new
                {
                    a.StudentId,
                    a.ExamId,
                    a.Score,
                    a.TotalQuestions
                })
                .ToListAsync();

            // Averages per student first, so repeated attempts don't outweigh others; attempts
            // scoring 40 and 80 give that student 60.
            var studentAverages = attempts
                .GroupBy(a => a.StudentId)
                .Select(g => Math.Round(g.Average(a =>
                    ExamScoringService.Percent(a.Score, a.TotalQuestions)), 2))
                .ToList();

            StudentsWithAttempts = studentAverages.Count;
            // Number of distinct exams among the counted attempts, not the number of attempts.
            ExamsCounted = attempts.Select(a => a.ExamId).Distinct().Count();

            if (StudentsWithAttempts > 0)
            {
                AverageScore = Math.Round(studentAverages.Average(), 2);
                HighestScore = studentAverages.Max();
                LowestScore = studentAverages.Min();

                // A student passes with an average of 50 or more.
                var passed = studentAverages.Count(p => p >= 50m);
                // For example, 3 passing out of 4 students gives 3 / 4 × 100 = 75.00.
                PassRate = Math.Round((decimal)passed / StudentsWithAttempts * 100m, 2);

                foreach (var percent in studentAverages)
                {
                    // Checked from the lowest band up, so 20 lands in 0–20, 20.5 in 21–40 and 95
                    // in 81–100.
                    if (percent <= 20) Dist_0_20++;
                    else if (percent <= 40) Dist_21_40++;
                    else if (percent <= 60) Dist_41_60++;
                    else if (percent <= 80) Dist_61_80++;
                    else Dist_81_100++;
                }
            }
        }

        /// <summary>
        /// Razor Pages routes this as the "Subjects" handler, returning a JSON array of { id, name
        /// } for the given class, ordered by name.
        /// </summary>
        public async Task<JsonResult> OnGetSubjectsAsync(int classId)
        {
            var subjects = await _dbContext.Subjects
                .AsNoTracking()
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .Select(s => new
                {
                    id = s.Id,
                    name = s.SubjectName
                })
                .ToListAsync();

            return new JsonResult(subjects);
        }
    }
}
