namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using System;
    using Microsoft.AspNetCore.Mvc;

    /// <summary>
    /// Runs a form's service call: invalid input or a service exception returns the form with the
    /// posted model (a form without one goes back to Index), a success redirects to Index; both leave a notification in TempData.
    /// </summary>
    public abstract class NotifyingController : Controller
    {
        protected IActionResult Run(object model, Action action, string success)
        {
            if (!ModelState.IsValid)
            {
                return View("Index", model);
            }

            try
            {
                action();
            }
            catch (Exception e)
            {
                TempData["Errors"] = new[] { e.Message };
                return model == null ? RedirectToAction("Index") : View("Index", model);
            }

            TempData["Successes"] = new[] { success };
            return RedirectToAction("Index");
        }
    }
}
