/*
 * Lists every subject with its class, ordered by subject name. Because stored names end with the
 * class name, the same subject in different classes sorts together.
 */
using CBT_Application.Data;
using CBT_Application.Models;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Pages
{
    public class SubjectsModel : PageModel
    {
        private readonly ApplicationDbContext _dbContext;

        public List<Subject> Subjects { get; set; } = new List<Subject>();

        public SubjectsModel(ApplicationDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task OnGetAsync()
        {
            Subjects = await _dbContext.Subjects
                .Include(s => s.Class)
                .OrderBy(s => s.SubjectName)
                .ToListAsync();
        }
    }
}
