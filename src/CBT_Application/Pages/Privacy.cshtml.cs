/*
 * Backs a static page: OnGet does no work, so the view renders without loading any data.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CBT_Application.Pages
{
    public class PrivacyModel : PageModel
    {
        private readonly ILogger<PrivacyModel> _logger;

        public PrivacyModel(ILogger<PrivacyModel> logger)
        {
            _logger = logger;
        }

        public void OnGet()
        {
        }
    }
}
