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
#line 1 "Views/Pages/About.cshtml"
using FiddlerOrchestra.Client.NetCore.PageModels;

#line default
#line hidden
    public class About_Page : global::Microsoft.AspNetCore.Mvc.RazorPages.Page
    {
        #pragma warning disable 1998
        public override async global::System.Threading.Tasks.Task ExecuteAsync()
        {
#line 3 "Views/Pages/About.cshtml"
  
    ViewData["Title"] = "About";

#line default
#line hidden
            BeginContext(85, 59, true);
            WriteLiteral("<div class=\"page-header text-center text-primary\">\n    <h3>");
            EndContext();
            BeginContext(145, 41, false);
#line 5 "Views/Pages/About.cshtml"
     Write(ViewData["Title"]);

#line default
#line hidden
            EndContext();
            BeginContext(186, 1, true);
            WriteLiteral(" ");
            EndContext();
            BeginContext(188, 31, false);
#line 5 "Views/Pages/About.cshtml"
                       Write("Fiddler Orchestra client for .NET Core");

#line default
#line hidden
            EndContext();
            BeginContext(219, 58, true);
            WriteLiteral("</h3>\n</div>\n<div class=\"well text-center text-info\">\n    ");
            EndContext();
            BeginContext(278, 28, false);
#line 7 "Views/Pages/About.cshtml"
Write(Html.Raw(Model.Message));

#line default
#line hidden
            EndContext();
            BeginContext(306, 7, true);
            WriteLiteral("\n</div>");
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
        public IHtmlHelper<About> Html { get; private set; }
        public ViewDataDictionary<About> ViewData => (ViewDataDictionary<About>)PageContext?.ViewData;
        public About Model => ViewData.Model;
    }
}
#pragma warning restore 1591
