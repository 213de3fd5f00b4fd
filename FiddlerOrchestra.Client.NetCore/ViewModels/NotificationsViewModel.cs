/*
 * Four message lists for the notifications view; Notifications fills each with an empty array when
 * TempData has nothing.
 */
namespace FiddlerOrchestra.Client.NetCore.ViewModels
{
    using System.Collections.Generic;

    public class NotificationsViewModel
    {
        public ICollection<string> Errors { get; set; }

        public ICollection<string> Warnings { get; set; }

        public ICollection<string> Infos { get; set; }

        public ICollection<string> Successes { get; set; }
    }
}
