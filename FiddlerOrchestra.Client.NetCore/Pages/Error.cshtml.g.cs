#pragma warning disable 1591

namespace FiddlerOrchestra.Client.NetCore.Pages
{
    #line hidden
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Html;
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Mvc.Rendering;
    using Microsoft.AspNetCore.Mvc.ViewFeatures;
    using Microsoft.AspNetCore.Mvc.Razor;
    using Microsoft.AspNetCore.Mvc.RazorPages;
#line 1 "Views/Pages/Error.cshtml"
using FiddlerOrchestra.Client.NetCore.PageModels;

#line default
#line hidden
    public class Error_Page : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 3 "Views/Pages/Error.cshtml"
  
    ViewData["Title"] = "Error";

#line default
#line hidden
            BeginContext(67, 24, true);
            WriteLiteral("<h2 class=\"text-danger\">");
            EndContext();
            BeginContext(92, 41, false);
#line 4 "Views/Pages/Error.cshtml"
                   Write(ViewData["Title"]);

#line default
#line hidden
            EndContext();
            BeginContext(133, 83, true);
            WriteLiteral(".</h2>\r\n<p class=\"text-danger\">An error occurred while processing your request.</p>");
            EndContext();
        }
        #pragma warning restore 1998
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IModelExpressionProvider ModelExpressionProvider { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IUrlHelper Url { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IViewComponentHelper Component { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IJsonHelper Json { get; private set; }
        [global::Microsoft.AspNetCore.Mvc.Razor.Internal.RazorInjectAttribute]
        public IHtmlHelper<Error_Page> Html { get; private set; }
        public ViewDataDictionary<Error_Page> ViewData => (ViewDataDictionary<Error_Page>)PageContext?.ViewData;
        public Error_Page Model => ViewData.Model;
    }
}
#pragma warning restore 1591
