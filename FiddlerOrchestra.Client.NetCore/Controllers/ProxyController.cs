/*
 * Web console page for the forward proxy. Index and Start work through the service and the base
 * Run. Stop only records a request in the browser session, because the proxy may be carrying this
 * very response.
 */
namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using Extensions;
    using Microsoft.AspNetCore.Mvc;
    using Services.ProxyServices.Interfaces;
    using ViewModels.Proxy;

    public class ProxyController : NotifyingController
    {
        private readonly IProxyService service;

        public ProxyController(IProxyService service)
        {
            this.service = service;
        }

        public IActionResult Index()
        {
            return View(CreateViewModel());
        }

        [HttpPost]
        public IActionResult Start(ProxyViewModel vm)
        {
            return Run(vm, () => service.Start(vm.ListenPort, vm.DecryptSSL, vm.AllowRemoteClients, vm.UpstreamGateway), "The proxy has started.");
        }

        /// <summary>
        /// Only requests the stop: the proxy may carry this very response, so the stopper stops
        /// it at the start of the next request.
        /// </summary>
        [HttpPost]
        public IActionResult Stop()
        {
            // The flag lives in this browser's session; nothing else is stopped here.
            HttpContext.Session.RequestProxyStop();
            ProxyViewModel vm = CreateViewModel();
            vm.ProxyHasStoppedWarning = "The proxy has stopped. Clients that used it, this browser included, must stop using it to reach the network.";
            // Rendering Index directly, rather than redirecting, lets the warning travel in the
            // view model.
            return View("Index", vm);
        }

        private ProxyViewModel CreateViewModel()
        {
            return new ProxyViewModel
            {
                ListenPort = service.ListenPort,
                DecryptSSL = service.DecryptSSL,
                AllowRemoteClients = service.AllowRemoteClients,
                UpstreamGateway = service.UpstreamGateway,
                Disabled = service.IsListening && !HttpContext.Session.ProxyStopIsRequested()
            };
        }
    }
}
