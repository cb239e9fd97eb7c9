/*
 * Admin-only page that runs AI marking over answers, optionally limited to one class and/or one
 * subject. A GET fills the class dropdown and, when a class id is given, that class's subjects. A
 * separate JSON handler returns the subjects of any class. The mark POST sends the selection to
 * AiMarkingService and stores its count and error list. It then rebuilds both dropdowns, because
 * they are not posted back with the form.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using CBT_Application.Data;
using CBT_Application.Models;
using CBT_Application.Services;

namespace CBT_Application.Pages.Admin
{
    [Authorize(Roles = "Admin")]
    public class AiMarkingModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;
        private readonly AiMarkingService _aiMarkingService;

        public AiMarkingModel(ApplicationDbContext dbContext, AiMarkingService aiMarkingService)
        {
            _dbContext = dbContext;
            _aiMarkingService = aiMarkingService;
        }

        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public int SubjectId { get; set; }

        public SelectList ClassList { get; set; }
        public SelectList SubjectList { get; set; }
        public string Message { get; set; }
        public bool IsSuccess { get; set; }
        public int MarkedCount { get; set; }
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Only a positive classId selects a class; null, zero or negative leaves the subject list
        /// empty.
        /// </summary>
        public async Task OnGetAsync(int? classId)
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName");

            if (classId.HasValue && classId.Value > 0)
            {
                ClassId = classId.Value;
                var subjects = await _dbContext.Subjects
                    .Where(s => s.ClassId == classId.Value)
                    .OrderBy(s => s.SubjectName)
                    .ToListAsync();
                SubjectList = new SelectList(subjects, "Id", "SubjectName");
            }
            else
            {
                // An empty SelectList, not null, so the view always has a list to render.
                SubjectList = new SelectList(Enumerable.Empty<object>(), "Id", "SubjectName");
            }
        }

        /// <summary>
        /// Results are projected to objects with lowercase id and name, giving JSON like
        /// [{"id":4,"name":"Maths"}]. An unknown class id yields an empty array.
        /// </summary>
        public async Task<JsonResult> OnGetSubjects(int classId)
        {
            var subjects = await _dbContext.Subjects
                .Where(s => s.ClassId == classId)
                .OrderBy(s => s.SubjectName)
                .Select(s => new { id = s.Id, name = s.SubjectName })
                .ToListAsync();
            return new JsonResult(subjects);
        }

        public async Task<IActionResult> OnPostMarkAsync()
        {
            // Zero means "not selected" for both bound ids. Posting neither returns the page
            // without calling the service.
            if (ClassId == 0 && SubjectId == 0)
            {
                Message = "Please select at least a class or a subject.";
                IsSuccess = false;
                await ReloadDropdowns();
                return Page();
            }

            // Zero ids become null, so ClassId=3 with SubjectId=0 calls MarkAnswersAsync(3, null).
            var (marked, errors) = await _aiMarkingService.MarkAnswersAsync(
                ClassId > 0 ? ClassId : null,
                SubjectId > 0 ? SubjectId : null);

            MarkedCount = marked;
            Errors = errors;
            // IsSuccess is set and the count reported even when Errors is not empty.
            Message = $"AI marking complete. {marked} answers processed.";
            IsSuccess = true;
            await ReloadDropdowns();
            return Page();
        }

        /// <summary>
        /// The SelectList properties are not bound, so every POST reloads them. The posted ids are
        /// passed as selected values so the form keeps the user's choice.
        /// </summary>
        private async Task ReloadDropdowns()
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);

            // Subjects are only offered for a chosen class; with no class the subject list is
            // empty.
            if (ClassId > 0)
            {
                var subjects = await _dbContext.Subjects
                    .Where(s => s.ClassId == ClassId)
                    .OrderBy(s => s.SubjectName)
                    .ToListAsync();
                SubjectList = new SelectList(subjects, "Id", "SubjectName", SubjectId);
            }
            else
            {
                SubjectList = new SelectList(Enumerable.Empty<object>(), "Id", "SubjectName");
            }
        }
    }
}
