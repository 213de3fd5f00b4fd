/*
 * Web console page for the HTTP reverse proxy. Index fills the form from the service's current
 * settings. Start and Stop hand the work to the service through the base Run, each passing its
 * success message.
 */
namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using Microsoft.AspNetCore.Mvc;
    using Services.ProxyServices.Interfaces;
    using ViewModels.HttpReverseProxy;

    public class HttpReverseProxyController : NotifyingController
    {
        private readonly IHttpReverseProxyService service;

        public HttpReverseProxyController(IHttpReverseProxyService service)
        {
            this.service = service;
        }

        public IActionResult Index()
        {
            // Disabled is true exactly while the service is listening.
            return View(new HttpReverseProxyViewModel
            {
                ListenPort = service.ListenPort,
                HostPort = service.HostPort,
                AllowRemoteClients = service.AllowRemoteClients,
                Disabled = service.IsListening
            });
        }

        [HttpPost]
        public IActionResult Start(HttpReverseProxyViewModel vm)
        {
            // The posted ports and remote-client flag go to the service unchanged, and the same
            // view model is passed to Run.
            return Run(vm, () => service.Start(vm.ListenPort, vm.HostPort, vm.AllowRemoteClients), "The HTTP reverse proxy has started.");
        }

        [HttpPost]
        public IActionResult Stop()
        {
            // Stop posts no form data, so Run gets null for the view model.
            return Run(null, service.Stop, "The HTTP reverse proxy has stopped.");
        }
    }
}
