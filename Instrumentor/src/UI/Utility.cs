using System;
using System.Windows.Forms;

namespace Instrumentor.UI
{
    public static class Utility
    {
        /// <summary>
        /// Changing this switches all three text properties to their second variant and changes
        /// every message box caption.
        /// </summary>
        public static string _productName = "AppCodeTrace";
        public static string _productDesc = "Instrument and Identify Unsecure Code in .NET Applications";
        public static string _productVer = "1.0.2.10102010";

        public static string CopyRight
        {
            get
            {
                if (_productName == "AppCodeTrace") return ("Copyright (c) 2010 ZenreRo Solutions.");
                return ("Copyright (c) 2010 GarraTro Inc.");
            }
        }
        public static string Description
        {
            get
            {
                if (_productName == "AppCodeTrace") return ("Instrument and Identify Unsecure Code in .NET Applications.\r\nFor more information about AppCodeTrace, see the AppCodeTrace website at\r\nhttp://www.vendor-one.example\r\nFor customer support, call 1-800-xxx-xxxx.\r\n");
                return ("Instrument and Identify Unsecure Code in .NET Applications.\r\nFor more information about SydeVia, see the SydeVia website at\r\nhttp://www.vendor-two.example\r\nFor customer support, call 1-800-xxx-xxxx.\r\n");
            }
        }
        public static string CompanyName
        {
            get
            {
                if (_productName == "AppCodeTrace") return ("ZenreRo Solutions.");
                return ("LorviTro Inc.");
            }
        }
        // Checks or unchecks all child nodes of the given node, recursing into sub nodes.
        public static void CheckAllChildNodes(TreeNode parent, Boolean nodeChecked)
        {
            // Depth-first; the parent's own Checked state is left unchanged, and setting Checked
            // raises the tree's AfterCheck event for each node.
            foreach (TreeNode node in parent.Nodes)
            {
                node.Checked = nodeChecked;
                // The count test only skips a call that would loop over no children.
                if (node.Nodes.Count > 0)
                {
                    CheckAllChildNodes(node, nodeChecked);
                }
            }
        }

        public static void MyMessageBox (string message)
        {
            // The caption is read at call time, so a changed product name shows at once.
            MessageBox.Show(message,_productName);
        }

        public static void MyMessageBox(string message, MessageBoxButtons button)
        {
            MessageBox.Show(message,_productName,button);
        }

        public static void MyMessageBox(string message, MessageBoxButtons button, MessageBoxIcon icon)
        {
            MessageBox.Show(message,_productName,button,icon);
        }
    }
}
