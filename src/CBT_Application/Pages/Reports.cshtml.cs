/*
 * Backs a page whose GET handler does no work before rendering.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CBT_Application.Pages
{
    public class ReportsModel : PageModel
    {
        public void OnGet()
        {
        }
    }
}
