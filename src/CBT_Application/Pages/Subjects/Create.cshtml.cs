/*
 * Form for adding a subject to a class. GET and a failed POST both fill the class dropdown. POST
 * gathers every error before deciding, then saves the subject and goes to the subject list.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages.Subjects
{
    public class CreateModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public CreateModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        [BindProperty]
        public string SubjectName { get; set; } = string.Empty;

        [BindProperty]
        public int ClassId { get; set; }

        [BindProperty]
        public string? Description { get; set; }

        public SelectList ClassList { get; set; } = null!;

        public async Task OnGetAsync()
        {
            await LoadClassesAsync();
        }

        public async Task<IActionResult> OnPostAsync()
        {
            if (ClassId == 0)
            {
                ModelState.AddModelError("ClassId", "Please select a valid class.");
            }

            if (string.IsNullOrWhiteSpace(SubjectName))
            {
                ModelState.AddModelError("SubjectName", "Subject name is required.");
            }

            // The lookup runs even when ClassId is 0; it finds nothing then, but the condition
            // below adds no second error for that case.
            var selectedClass = await _dbContext.Classes.FirstOrDefaultAsync(c => c.Id == ClassId);
            if (ClassId != 0 && selectedClass == null)
            {
                ModelState.AddModelError("ClassId", "Selected class does not exist.");
            }

            // Every invalid case returns here, which is what lets the save below rely on
            // selectedClass being set.
            if (!ModelState.IsValid)
            {
                await LoadClassesAsync();
                return Page();
            }

            // Stored as Subjects/Edit stores it: the name followed by the class name.
            _dbContext.Subjects.Add(new Subject
            {
                SubjectName = SubjectName.Trim() + " " + selectedClass!.ClassName,
                ClassId = ClassId,
                Description = Description
            });
            // For example, "  Maths " in class "Basic 1" is stored as "Maths Basic 1"; only the
            // typed name is trimmed.
            await _dbContext.SaveChangesAsync();

            return RedirectToPage("/Subjects");
        }

        private async Task LoadClassesAsync()
        {
            var classes = await _dbContext.Classes.OrderBy(c => c.ClassName).ToListAsync();
            ClassList = new SelectList(classes, "Id", "ClassName", ClassId);
        }
    }
}
