/*
 * Fills a WinForms tree node with public members of a type looked up by name in the entry
 * assembly, and gives each node a tooltip read from a description attribute. The attribute type is
 * also found by name, and its Description is read through a late-bound getter call, so this code
 * needs no compile-time reference to it. Members are added in four groups: fields, properties,
 * events, then methods. Each group is sorted by node text and colored by kind: green, blue,
 * purple, then the default color.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Collections.Generic;
using Fiddler.WebFormats;


namespace FSE
{
    static internal class ClassExplorer
    {
        internal static void CalcTreeView(TreeNode oClassRoot, string sClassName)
        {
            // Clearing first makes a repeated call replace the node's children instead of
            // appending to them. If either lookup below fails, the node is left empty.
            oClassRoot.Nodes.Clear();
            Assembly oAssembly = Assembly.GetEntryAssembly();
            Type oAppDescAttributeType = oAssembly.GetType("Fiddler.CodeDescription");
            if (null == oAppDescAttributeType)
            {
                MessageBox.Show("CodeDescription Type not found.  Are you running the latest version of Fiddler?", "Type Missing");
                return;
            }
            // Passing false makes a missing type return null, which is handled just below. The
            // name must be namespace-qualified for this lookup to match.
            Type oReflectedType = oAssembly.GetType(sClassName, false);
            if (null == oReflectedType)
            {
                MessageBox.Show("Type " + sClassName + " not found.  Are you running the latest version of Fiddler?", "Type Missing");
                return;
            }
            string sDescription = null;
            //----------------Add the fields---------
            List<TreeNode> arrNodes = new List<TreeNode>();
            // A field without the description attribute gets a node, but that node is never added
            // to the list, so the field is dropped.
            foreach (var fi in oReflectedType.GetFields())
            {
                TreeNode oNode = new TreeNode(fi.Name + ":" + fi.FieldType.ToString());
                oNode.ForeColor = Color.Green;
                object[] oAttribs = fi.GetCustomAttributes(oAppDescAttributeType, false);
                if (oAttribs.Length > 0)
                {
                    // The attribute's type is only known at runtime, so its Description property
                    // is read by invoking its getter method get_Description by name.
                    sDescription = (string)(oAttribs[0].GetType()).InvokeMember("get_Description", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, oAttribs[0], null);
                    oNode.ToolTipText = sDescription;
                    arrNodes.Add(oNode);
                }
            }
            // The text starts with the member name, so for fields "Count:System.Int32" sorts
            // before "Name:System.String".
            arrNodes.Sort(new Comparison<TreeNode>(delegate(TreeNode n1, TreeNode n2) { return string.Compare(n1.Text, n2.Text); }));
            foreach (TreeNode oNode in arrNodes)
            {
                oClassRoot.Nodes.Add(oNode);
            }
            // The list is emptied so the next group can reuse it. The nodes already added stay in
            // the tree.
            arrNodes.Clear();

            //---------Add the properties---------
            foreach (var pi in oReflectedType.GetProperties())
            {
                TreeNode oNode = new TreeNode(pi.Name + ":" + pi.PropertyType.ToString());
                oNode.ForeColor = Color.Blue;
                // Unlike the other groups, every public property is listed, even when it has no
                // description attribute.
                Attribute oAttrib = System.Attribute.GetCustomAttribute(pi, oAppDescAttributeType);
                if (oAttrib == null)
                {
                    // sDescription is shared by all loops. Resetting it here stops a description
                    // from an earlier member showing on a property that has none.
                    sDescription = string.Empty;
                }
                else
                {
                    sDescription = (string)(oAttrib.GetType()).InvokeMember("get_Description", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, oAttrib, null);
                }
                oNode.ToolTipText = sDescription;
                arrNodes.Add(oNode);
            }
            arrNodes.Sort(new Comparison<TreeNode>(delegate(TreeNode n1, TreeNode n2) { return string.Compare(n1.Text, n2.Text); }));
            foreach (TreeNode oNode in arrNodes)
            {
                oClassRoot.Nodes.Add(oNode);
            }
            arrNodes.Clear();

            //------------Add the events------------
            foreach (var ei in oReflectedType.GetEvents())
            {
                Attribute oAttrib = System.Attribute.GetCustomAttribute(ei, oAppDescAttributeType);
                if (oAttrib != null)
                {
                    sDescription = (string)(oAttrib.GetType()).InvokeMember("get_Description", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, oAttrib, null);
                    // Events are shown by name only, without their delegate type.
                    TreeNode oNode = new TreeNode(ei.Name);
                    oNode.ToolTipText = sDescription;
                    oNode.ForeColor = Color.Purple;
                    arrNodes.Add(oNode);
                }
            }
            arrNodes.Sort(new Comparison<TreeNode>(delegate(TreeNode n1, TreeNode n2) { return string.Compare(n1.Text, n2.Text); }));
            foreach (TreeNode oNode in arrNodes)
            {
                oClassRoot.Nodes.Add(oNode);
            }
            arrNodes.Clear();


            //---------Add the methods---------
            foreach (var mi in oReflectedType.GetMethods())
            {
                Attribute oAttrib = System.Attribute.GetCustomAttribute(mi, oAppDescAttributeType);
                if (oAttrib != null)
                {
                    sDescription = (string)(oAttrib.GetType()).InvokeMember("get_Description", BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, Type.DefaultBinder, oAttrib, null);
                    // Methods named get_ or set_ are skipped, which removes property accessors
                    // already shown as property nodes.
                    if (mi.IsPublic && !mi.Name.StartsWith("get_") && !mi.Name.StartsWith("set_"))
                    {
                        string sMethodName = mi.Name;
                        var arrParams = mi.GetParameters();
                        sMethodName += "(";
                        foreach (var param in arrParams)
                        {
                            // Only parameter names are kept, each followed by a space. For
                            // example, Send(string url, int port) becomes "Send(url port )".
                            sMethodName += param.Name + " ";
                        }
                        sMethodName += ")";

                        TreeNode oNode = new TreeNode(sMethodName);
                        oNode.ToolTipText = sDescription;
                        arrNodes.Add(oNode);
                    }
                }
            }
            arrNodes.Sort(new Comparison<TreeNode>(delegate(TreeNode n1, TreeNode n2) { return string.Compare(n1.Text, n2.Text); }));
            foreach (TreeNode oNode in arrNodes)
            {
                oClassRoot.Nodes.Add(oNode);
            }
        }

    } // end ClassExplorer


}
