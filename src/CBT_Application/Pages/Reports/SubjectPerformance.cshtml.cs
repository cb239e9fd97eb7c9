/*
 * Builds a report, limited to the Admin role, of how one class performed in each of its subjects.
 * OnGetAsync always fills the class dropdown and school name. It calls LoadSubjectPerformanceAsync
 * only when a positive ClassId comes in with the GET request. That method loads the class's
 * finished attempts in one query and groups them per subject in memory. Each attempt becomes a
 * percentage via ExamScoringService.Percent, and the percentages are reduced to averages, extremes
 * and a pass rate in SubjectStats rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Reports
{
    [Authorize(Roles = "Admin")]
    public class SubjectPerformanceModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<SubjectStats> SubjectStatsList { get; set; } = new();

        public SubjectPerformanceModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty(SupportsGet = true)]
        public int? ClassId { get; set; }

        public SelectList ClassList { get; set; } = null!;

        public string SchoolName { get; set; } = null!;
        public string ClassName { get; set; } = null!;

        public async Task OnGetAsync()
        {
            var classes = await _dbContext.Classes
                .AsNoTracking()
                .OrderBy(c => c.ClassName)
                .ToListAsync();
            // Passing ClassId as the selected value keeps the current class chosen in the dropdown
            // when the report is shown.
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            var school = await _dbContext.Schools.AsNoTracking().FirstOrDefaultAsync();
            // Only the first school row is read; with no row, a fixed placeholder is shown.
            SchoolName = school?.SchoolName ?? "School Name";

            // A null, zero or negative ClassId leaves SubjectStatsList empty and ClassName at its
            // null default.
            if (ClassId.HasValue && ClassId.Value > 0)
            {
                await LoadSubjectPerformanceAsync(ClassId.Value);
            }
        }

        private async Task LoadSubjectPerformanceAsync(int classId)
        {
            var cls = await _dbContext.Classes.AsNoTracking().FirstOrDefaultAsync(c => c.Id == classId);
            ClassName = cls?.ClassName ?? "Unknown Class";

            // This is class enrollment, so every subject row shows the same TotalStudents whether
            // or not those students attempted it.
            int totalStudents = await _dbContext.Students.CountAsync(s => s.ClassId == classId);

            // Skipping InProgress attempts leaves out unfinished work, and requiring
            // TotalQuestions above zero keeps the percentage from dividing by zero. Retakes are
            // not merged, so one student can add several entries.
            var subjectAttempts = await _dbContext.ExamAttempts
                .AsNoTracking()
                .Where(a => a.Exam.ClassId == classId && a.Status != "InProgress" && a.TotalQuestions > 0)
                .Select(a => new
                {
                    SubjectId = a.Exam.SubjectId,
                    StudentId = a.StudentId,
                    a.Score,
                    a.TotalQuestions
                })
                .ToListAsync();

            var subjects = await _dbContext.Subjects
                .AsNoTracking()
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .ToListAsync();
                
            var stats = new List<SubjectStats>();
            
            foreach (var subject in subjects)
            {
                var sgroup = subjectAttempts.Where(a => a.SubjectId == subject.Id).ToList();
                
                // Subjects with no attempts still get a zeroed row; this branch is also needed
                // because Average, Max and Min throw on an empty sequence.
                if (!sgroup.Any())
                {
                    stats.Add(new SubjectStats
                    {
                        SubjectId = subject.Id,
                        SubjectName = subject.SubjectName,
                        TotalStudents = totalStudents,
                        StudentsWithAttempts = 0,
                        Attempts = 0,
                        AveragePercentage = 0,
                        HighestScore = 0,
                        LowestScore = 0,
                        PassRate = 0
                    });
                    continue;
                }
                
                var percents = sgroup.Select(a => ExamScoringService.Percent(a.Score, a.TotalQuestions)).ToList();
                // The pass mark is inclusive, so exactly 50 counts as a pass.
                int passed = percents.Count(p => p >= 50m);
                
                // The cast to decimal prevents integer division: 3 passes in 4 attempts gives
                // 3/4*100 = 75.00, where int division would give 0.
                stats.Add(new SubjectStats
                {
                    SubjectId = subject.Id,
                    SubjectName = subject.SubjectName,
                    TotalStudents = totalStudents,
                    StudentsWithAttempts = sgroup.Select(a => a.StudentId).Distinct().Count(),
                    Attempts = percents.Count,
                    AveragePercentage = Math.Round(percents.Average(), 2),
                    HighestScore = percents.Max(),
                    LowestScore = percents.Min(),
                    PassRate = Math.Round((decimal)passed / percents.Count * 100, 2)
                });
            }
            
            // Ordering by a bool descending puts subjects with attempts first; within each group
            // the highest average comes first, and ties sort by name.
            SubjectStatsList = stats
                .OrderByDescending(s => s.Attempts > 0)
                .ThenByDescending(s => s.AveragePercentage)
                .ThenBy(s => s.SubjectName)
                .ToList();
        }

        public class SubjectStats
        {
            public int SubjectId { get; set; }
            public string SubjectName { get; set; } = string.Empty;
            public int TotalStudents { get; set; }
            public int StudentsWithAttempts { get; set; }
            public int Attempts { get; set; }
            public decimal AveragePercentage { get; set; }
            public decimal HighestScore { get; set; }
            public decimal LowestScore { get; set; }
            public decimal PassRate { get; set; }
        }
    }
}
