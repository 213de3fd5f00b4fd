/*
 * Web console page for the HTTPS reverse proxy. It works like the HTTP one but also carries the
 * host name to forward to. Index shows the service's settings, while Start and Stop go through the
 * base Run with their success messages.
 */
namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using Microsoft.AspNetCore.Mvc;
    using Services.ProxyServices.Interfaces;
    using ViewModels.HttpsReverseProxy;

    public class HttpsReverseProxyController : NotifyingController
    {
        private readonly IHttpsReverseProxyService service;

        public HttpsReverseProxyController(IHttpsReverseProxyService service)
        {
            this.service = service;
        }

        public IActionResult Index()
        {
            // The form is disabled exactly while the service is listening.
            return View(new HttpsReverseProxyViewModel
            {
                ListenPort = service.ListenPort,
                HostName = service.HostName,
                HostPort = service.HostPort,
                AllowRemoteClients = service.AllowRemoteClients,
                Disabled = service.IsListening
            });
        }

        [HttpPost]
        public IActionResult Start(HttpsReverseProxyViewModel vm)
        {
            // Host name and host port are passed as posted; the view model goes to Run as well.
            return Run(vm, () => service.Start(vm.ListenPort, vm.HostName, vm.HostPort, vm.AllowRemoteClients), "The HTTPS reverse proxy has started.");
        }

        [HttpPost]
        public IActionResult Stop()
        {
            // No form data is posted, so Run gets a null view model.
            return Run(null, service.Stop, "The HTTPS reverse proxy has stopped.");
        }
    }
}
