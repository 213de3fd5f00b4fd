/*
 * Localizes a component at runtime from resources embedded in its own assembly. The neutral or
 * culture-specific resource stream is read into a hashtable of keys, and instance fields are
 * collected from the type and its bases below Component. Layout is suspended on the object and its
 * container fields. Resources are then applied to each field value under a resolved name,
 * including list items of content-serialized properties, and finally to the object itself as
 * "$this". Layout is resumed afterward, and any exception is swallowed, so localization may be
 * partly applied.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Windows.Forms;

#pragma warning disable 1591

namespace ResourceLoading
{
    /// <summary>
    /// Applies the embedded resources of a type to an instance of it and its fields at runtime.
    /// </summary>
    public class ResourceApplier
    {
        /// <summary>
        /// Applies the resources for the current culture (or the neutral ones) to the object.
        /// </summary>
        public static void load_resources(object o)
        {
            // The outer catch hides every failure, so a form is still built when resources are
            // missing or cannot be applied.
            try
            {
                // Layout of the root is suspended so that the many property changes below do not
                // each trigger a relayout; the finally block resumes it.
                if (o is Control)
                {
                    ((Control) o).SuspendLayout();
                }

                try
                {
                    Type t = o.GetType();
                    MethodInfo mi = null;
                    CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                    // For type FSE.frmMain under culture de-DE this looks for
                    // "FSE.frmMain.de-DE.resources", then falls back to "FSE.frmMain.resources".
                    String resourcename = t.FullName + "." + culture.Name + ".resources";
                    Stream s = t.Assembly.GetManifestResourceStream(resourcename);

                    if (s == null)
                    {
                        s = t.Assembly.GetManifestResourceStream(t.FullName + ".resources");
                    }

                    if (s == null)
                    {
                        // Returning here still passes through the finally block, so suspended
                        // layout is resumed.
                        return;
                    }

                    // Disposing the set closes the resource stream it reads.
                    using ResourceSet rs = new ResourceSet(s);
                    IDictionaryEnumerator ie = rs.GetEnumerator();
                    // The hashtable is used only to test which keys exist, so list items are set
                    // only when their key is present.
                    Hashtable set = new Hashtable();

                    while (ie.MoveNext())
                    {
                        set.Add(ie.Key, ie.Value);
                    }

                    if (set.Count == 0)
                    {
                        return;
                    }

                    // DeclaredOnly makes each GetFields call return only the fields of that one
                    // level, so walking the base types collects inherited private fields with none
                    // counted twice.
                    BindingFlags binding = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                    FieldInfo[] fieldInfo;

                    // Two walks of the hierarchy, one to count and one to copy, fill an exact-size
                    // array, most derived type first. For a class derived from Form, this covers
                    // the fields of that class, Form, ContainerControl, ScrollableControl and
                    // Control.
                    if (o is Component)
                    {
                        int fieldCount = 0;
                        Type curT = t;

                        while (curT != null)
                        {
                            FieldInfo[] part = curT.GetFields(binding);
                            fieldCount += part.Length;
                            curT = curT.BaseType;

                            // The check comes after moving up, so the fields of Component itself
                            // are never collected.
                            if (curT == typeof(Component))
                            {
                                break;
                            }
                        }

                        fieldInfo = new FieldInfo[fieldCount];
                        curT = t;
                        fieldCount = 0;

                        while (curT != null)
                        {
                            FieldInfo[] parts = curT.GetFields(binding);

                            for (int i = 0; i < parts.Length; i++)
                            {
                                fieldInfo[fieldCount] = parts[i];
                                fieldCount++;
                            }

                            curT = curT.BaseType;

                            if (curT == typeof(Component))
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // For a non-component, only the fields declared on its own type are used.
                        fieldInfo = t.GetFields(binding);
                    }

                    // Child controls that contain other controls also have layout suspended,
                    // matching the resume loop at the end.
                    for (int i = 0; i < fieldInfo.Length; i++)
                    {
                        FieldInfo f = fieldInfo[i];

                        if (f.FieldType.IsClass)
                        {
                            object ctl = f.GetValue(o);

                            if (ctl != null && ctl is Control)
                            {
                                Control c = (Control) ctl;

                                if (c.Controls.Count > 0)
                                {
                                    c.SuspendLayout();
                                }
                            }
                        }
                    }

                    // The resource manager looks up values by culture on its own; the stream read
                    // above only decides whether to continue and which list keys exist.
                    ComponentResourceManager man = new ComponentResourceManager(t);

                    for (int i = 0; i < fieldInfo.Length; i++)
                    {
                        FieldInfo f = fieldInfo[i];

                        // Fields marked NonSerialized and value-type fields are skipped.
                        if (!f.IsNotSerialized && f.FieldType.IsClass)
                        {
                            object ctl = f.GetValue(o);

                            if (ctl != null)
                            {
                                // The name is resolved in order: the object's string Name
                                // property; else a property of the type whose getter returns this
                                // same instance; else the field name. For example, a field button1
                                // holding a Button named btnOk uses keys such as "btnOk.Text".
                                PropertyInfo pi = ctl.GetType().GetProperty("Name", typeof(string));
                                string name = null;

                                if (pi != null)
                                {
                                    try
                                    {
                                        name = (string) pi.GetValue(ctl, null);
                                    }
                                    catch
                                    {
                                    }
                                }

                                if (name == null || name == String.Empty)
                                {
                                    PropertyInfo[] piList = t.GetProperties(binding);

                                    for (int j = 0; j < piList.Length; j++)
                                    {
                                        mi = piList[j].GetGetMethod(true);

                                        // The getter's return type must equal the object's runtime
                                        // type exactly, so a property declared as a base type
                                        // never matches.
                                        if (mi != null && mi.ReturnType == ctl.GetType() && mi.GetParameters().Length == 0)
                                        {
                                            object o2 = mi.Invoke(o, null);
                                            // Reference equality ensures the property returns this
                                            // very instance and not an equal copy.
                                            if (o2 == ctl)
                                            {
                                                name = piList[j].Name;
                                                break;
                                            }
                                        }
                                    }
                                }

                                if (name == null || name == String.Empty)
                                {
                                    name = f.Name;
                                }

                                if (name != null && name != String.Empty)
                                {
                                    // ApplyResources sets each property that has a key of the form
                                    // name.PropertyName.
                                    man.ApplyResources(ctl, name);

                                    // Loop through properties to find contents with design serialization
                                    // visibility, apply resources to them too.
                                    //
                                    PropertyDescriptorCollection propList = TypeDescriptor.GetProperties(ctl);

                                    for (int j = 0; j < propList.Count; j++)
                                    {
                                        PropertyDescriptor prop = propList[j];
                                        // Items of a list property are keyed name.Prop for index 0
                                        // and name.Prop1, name.Prop2 and so on after that; for
                                        // example, three Items of comboBox1 use "comboBox1.Items",
                                        // "comboBox1.Items1" and "comboBox1.Items2".
                                        if (prop.SerializationVisibility == DesignerSerializationVisibility.Content)
                                        {
                                            object val = prop.GetValue(ctl);
                                            if (val is IList)
                                            {
                                                for (int propTest = 0; propTest < ((IList) val).Count; propTest++)
                                                {
                                                    String sub = name + '.' + prop.Name;
                                                    if (propTest > 0)
                                                    {
                                                        sub += propTest.ToString();
                                                    }

                                                    // Apply zeroth item of a list by index to the zeroth item of the list being serialized.
                                                    //
                                                    if (set.ContainsKey(sub))
                                                    {
                                                        object o2 = man.GetObject(sub);
                                                        // A failure replacing an item, as with a read-only
                                                        // list, is ignored and the loop continues.
                                                        try { ((IList)val)[propTest] = o2; }
                                                        catch { }                                                       
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    try
                    {
                        // Properties of the object itself are stored under the "$this" prefix; a
                        // failure here is ignored.
                        man.ApplyResources(o, "$this");
                    }
                    catch
                    {
                    }

                    if (set.ContainsKey("$this.AutoScaleDimensions"))
                    {
                        object objAutoScale = man.GetObject("$this.AutoScaleDimensions");
                        // The stored Size is converted to a SizeF before assignment; a value of
                        // any other type is left unapplied.
                        if (objAutoScale is Size)
                        {
                            ((ContainerControl) o).AutoScaleDimensions = new SizeF(((Size) objAutoScale).Width, ((Size) objAutoScale).Height);
                        }
                    }

                    // Resuming runs in reverse field order, and each container resumes without
                    // layout and then lays out once, after all resources are in place.
                    for (int i = fieldInfo.Length - 1; i >= 0; i--)
                    {
                        FieldInfo f = fieldInfo[i];

                        if (f.FieldType.IsClass)
                        {
                            Object value = f.GetValue(o);
                            if (value != null && value is Control)
                            {
                                Control c = (Control) value;

                                if (c.Controls.Count > 0)
                                {
                                    c.ResumeLayout(false);
                                    c.PerformLayout();
                                }
                            }
                        }
                    }
                }
                finally
                {
                    // The root resumes without forcing a layout pass.
                    if (o is Control)
                    {
                        ((Control) o).ResumeLayout(false);
                    }
                }
            }
            catch
            {
            }
        }
    }
}
