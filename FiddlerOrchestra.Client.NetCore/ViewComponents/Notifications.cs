/*
 * Renders notification messages by pulling four lists of strings out of TempData under the keys
 * Errors, Warnings, Infos and Successes and passing them to its view.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewComponents
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Mvc;
    using ViewModels;

    public class Notifications : ViewComponent
    {
        public async Task<IViewComponentResult> InvokeAsync()
        {
            NotificationsViewModel vm = GetNotificationViewModel();
            return View(vm);
        }

        private NotificationsViewModel GetNotificationViewModel()
        {
            ICollection<string> defaultValue = new string[0];

            // A missing key or a value that is not a string collection yields the shared empty
            // array, so the view never gets null; reading through the indexer also marks each
            // entry for removal after the request, so a message shows once.
            ICollection<string> errors = TempData["Errors"] as ICollection<string> ?? defaultValue;

            ICollection<string> warnings = TempData["Warnings"] as ICollection<string> ?? defaultValue;

            ICollection<string> infos = TempData["Infos"] as ICollection<string> ?? defaultValue;

            ICollection<string> successes = TempData["Successes"] as ICollection<string> ?? defaultValue;

            return new NotificationsViewModel
            {
                Errors = errors,
                Warnings = warnings,
                Infos = infos,
                Successes = successes
            };
        }
    }
}
