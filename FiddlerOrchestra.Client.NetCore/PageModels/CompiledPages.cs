// The compiled pages in Pages/, found through the same assembly attributes the Razor SDK writes for Views/.
// /Pages/_ViewStart.cshtml gives the pages the layout at /Pages/_Layout.cshtml, whose own Layout
// line names the site layout at /Views/Shared/_Layout.cshtml.
using FiddlerOrchestra.Client.NetCore.Pages;
using Microsoft.AspNetCore.Razor.Hosting;

[assembly: RazorCompiledItem(typeof(About_Page), "mvc.1.0.razor-page", "/Pages/About.cshtml")]
[assembly: RazorCompiledItem(typeof(Error_Page), "mvc.1.0.razor-page", "/Pages/Error.cshtml")]
[assembly: RazorCompiledItem(typeof(_Layout_View), "mvc.1.0.view", "/Pages/_Layout.cshtml")]
