// Stand-in for the host program's add-in interfaces (extensions, QuickExec handlers, inspectors)
// and its version attribute, written from what the add-ins implement and override.
using System;
using System.Windows.Forms;

namespace Fiddler
{
    /// <summary>An extension loaded from Scripts/: OnLoad after the main window exists, OnBeforeUnload on exit.</summary>
    public interface IFiddlerExtension
    {
        void OnLoad();
        void OnBeforeUnload();
    }

    /// <summary>An extension that handles commands typed into the QuickExec box.</summary>
    public interface IHandleExecAction
    {
        bool OnExecAction(string sCommand);
    }

    /// <summary>Base of the inspectors loaded from Inspectors/; the host gives each its own tab.</summary>
    public abstract class Inspector2
    {
        public abstract void AddToTab(TabPage o);

        public abstract int GetOrder();

        public virtual int ScoreForContentType(string sMIMEType)
        {
            return 0;
        }

        public virtual void SetFontSize(float flSizeInPoints)
        {
        }

        public virtual bool UnsetDirtyFlag()
        {
            return false;
        }
    }

    public interface IBaseInspector2
    {
        bool bDirty { get; }
        bool bReadOnly { get; set; }
        void Clear();
    }

    public interface IRequestInspector2 : IBaseInspector2
    {
        HTTPRequestHeaders headers { get; set; }
        byte[] body { get; set; }
    }

    public interface IResponseInspector2 : IBaseInspector2
    {
        HTTPResponseHeaders headers { get; set; }
        byte[] body { get; set; }
    }

    /// <summary>The host version an add-in assembly needs; this stand-in does not check it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class RequiredVersionAttribute : Attribute
    {
        public RequiredVersionAttribute(string sVersion)
        {
        }
    }
}
