/*
 * Web console page for the link to the Orchestra controller. Index shows the last address used and
 * the filter setting. Connect and Disconnect call the connection manager through the base Run,
 * which receives the success message.
 */
namespace FiddlerOrchestra.Client.NetCore.Controllers
{
    using Connection;
    using Microsoft.AspNetCore.Mvc;
    using Services.ConnectionManagers;
    using ViewModels.OrchestraConnection;

    public class OrchestraConnectionController : NotifyingController
    {
        private readonly IClientConnectionManager manager;

        public OrchestraConnectionController(IClientConnectionManager manager)
        {
            this.manager = manager;
        }

        public IActionResult Index()
        {
            // Only Connected disables the form. After a drop, a failed handshake or a close, the
            // stored address can be edited and connected again.
            return View(new OrchestraConnectionViewModel
            {
                Ip = manager.ConnectionIp,
                Port = manager.ConnectionPort,
                FilterOrchestraTraffic = manager.FilterOrchestraTraffic,
                Disabled = manager.ConnectionStatus == ConnectionStatus.Connected
            });
        }

        [HttpPost]
        public IActionResult Connect(OrchestraConnectionViewModel vm)
        {
            // Index never fills PrivateKey, so the key must be entered with every connect.
            return Run(vm, () => manager.Connect(vm.Ip, vm.Port, vm.PrivateKey, vm.FilterOrchestraTraffic), "Connected to the Orchestra controller.");
        }

        [HttpPost]
        public IActionResult Disconnect()
        {
            // Disconnect throws when not connected, and that exception reaches Run.
            return Run(null, manager.Disconnect, "Disconnected from the Orchestra controller.");
        }
    }
}
