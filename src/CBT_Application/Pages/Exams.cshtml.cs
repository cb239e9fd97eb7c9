/*
 * Admin page model for exams. A GET lists every exam, newest first, with its class and subject,
 * and fills the class and subject dropdowns. The Subjects handler returns the subjects of any
 * chosen class as JSON. Create validates the bound form and redisplays the page with the errors
 * when it fails. Otherwise it saves the exam, left inactive, and redirects, so refreshing the page
 * does not post it again. SetActive writes IsActive directly to start or stop an exam.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    /// <summary>The exams: create one, and start or stop it (IsActive).</summary>
    [Authorize(Roles = "Admin")]
    public class ExamsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public ExamsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public List<Exam> Exams { get; set; } = new List<Exam>();
        public SelectList ClassList { get; set; } = null!;
        public SelectList SubjectList { get; set; } = null!;

        [BindProperty]
        public string Title { get; set; } = string.Empty;
        [BindProperty]
        public int ClassId { get; set; }
        [BindProperty]
        public int SubjectId { get; set; }
        [BindProperty]
        public int DurationMinutes { get; set; } = 30;
        [BindProperty]
        public string? Instructions { get; set; }
        [BindProperty]
        public string? QuestionTypeFilter { get; set; }

        public async Task OnGetAsync()
        {
            await LoadAsync();
        }

        /// <summary>
        /// Returns the class's subjects as id/name pairs sorted by name; a class with no subjects,
        /// or an unknown class, gives an empty array.
        /// </summary>
        public async Task<JsonResult> OnGetSubjectsAsync(int classId)
        {
            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .Select(s => new { id = s.Id, name = s.SubjectName })
                .ToListAsync();
            return new JsonResult(subjects);
        }

        public async Task<IActionResult> OnPostCreateAsync()
        {
            if (string.IsNullOrWhiteSpace(Title))
                ModelState.AddModelError("Title", "Title is required.");
            if (ClassId == 0)
                ModelState.AddModelError("ClassId", "Please select a class.");
            // One query checks that the subject exists and belongs to the chosen class, so a
            // subject from another class, or SubjectId 0, is rejected.
            if (!await _dbContext.Subjects.AnyAsync(s => s.Id == SubjectId && s.ClassId == ClassId))
                ModelState.AddModelError("SubjectId", "Please select a subject of the class.");
            if (DurationMinutes <= 0)
                ModelState.AddModelError("DurationMinutes", "The duration must be at least one minute.");

            if (!ModelState.IsValid)
            {
                // The dropdowns are not posted back, so they are rebuilt before the page is shown
                // again; ClassId and SubjectId keep the user's choices selected.
                await LoadAsync();
                return Page();
            }

            _dbContext.Exams.Add(new Exam
            {
                Title = Title.Trim(),
                ClassId = ClassId,
                SubjectId = SubjectId,
                DurationMinutes = DurationMinutes,
                Instructions = Instructions,
                QuestionTypeFilter = string.IsNullOrEmpty(QuestionTypeFilter) ? null : QuestionTypeFilter,
                CreatedAt = DateTime.UtcNow
            });
            // Only an empty filter becomes null, the value meaning all question types; any other
            // posted text is stored as given.
            await _dbContext.SaveChangesAsync();

            TempData["Message"] = $"Exam '{Title.Trim()}' created. Start it when the students are ready.";
            TempData["MessageType"] = "success";
            // Redirect after post; the message reaches the next GET through TempData.
            return RedirectToPage();
        }

        /// <summary>
        /// An unknown id gives 404. Otherwise the posted value is written whatever it was before,
        /// so sending the same value twice changes nothing.
        /// </summary>
        public async Task<IActionResult> OnPostSetActiveAsync(int id, bool isActive)
        {
            var exam = await _dbContext.Exams.FirstOrDefaultAsync(e => e.Id == id);
            if (exam == null)
            {
                return NotFound();
            }

            exam.IsActive = isActive;
            await _dbContext.SaveChangesAsync();

            TempData["Message"] = $"Exam '{exam.Title}' {(isActive ? "started" : "stopped")}.";
            TempData["MessageType"] = "success";
            return RedirectToPage();
        }

        private async Task LoadAsync()
        {
            Exams = await _dbContext.Exams
                .Include(e => e.Class)
                .Include(e => e.Subject)
                .OrderByDescending(e => e.CreatedAt)
                .ToListAsync();

            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            // On a plain GET, ClassId is 0, so this list starts empty; the Subjects handler serves
            // the lists for real classes.
            var subjects = await _dbContext.Subjects.Where(s => s.ClassId == ClassId).OrderBy(s => s.SubjectName).ToListAsync();
            SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
        }
    }
}
