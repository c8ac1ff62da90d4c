/*
 * Registers a COM preview handler for .pdf files that shows each file in a hosted ActiveX PDF
 * viewer. The handler creates a PdfPreviewControl. Its Load docks a new PdfActiveXHost over the
 * whole control and opens a temporary copy of the file in it. OpenFile first passes LicenseKey and
 * LicenseChecksum to the viewer's UnLockActiveX, then calls the viewer's OpenFile. Both calls use
 * reflection on the object that AttachInterfaces stores.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using SelvoNix.ManagedPreviewHandler;
using System.Runtime.InteropServices;

namespace SelvoNix.PreviewHandlers
{
    /// <summary> 
    /// A concrete implementation of a preview handler for Foxit PDF Reader
    /// </summary>
    [Guid("32A6A30D-C68E-4f7a-AA4C-2FA9011B0717")]
    [PreviewHandler("Foxit PDF Preview Handler", ".pdf", "{A5BC1E9A-30BC-4a44-8D6A-FFE53EE249A0}")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [ProgId("SelvoNix.PreviewHandlers.FoxitPdfPreviewHandler")]
    public sealed class FoxitPdfPreviewHandler : FileBasedPreviewHandler
    {
        protected override PreviewHandlerControl CreatePreviewHandlerControl()
        {
            return new PdfPreviewControl();
        }

        private sealed class PdfPreviewControl : FileBasedPreviewHandlerControl
        {

            public override void Load(FileInfo file)
            {
                PdfActiveXHost viewer = new PdfActiveXHost();
                this.Controls.Add(viewer);
                viewer.Dock = DockStyle.Fill;

                // The viewer opens the copy that MakeTemporaryCopy returns, not the file passed
                // in.
                FileInfo tempFile = MakeTemporaryCopy(file);
                viewer.OpenFile(tempFile.FullName);               
            }
        }

        private class PdfActiveXHost : AxHost
        {
            private object ocx;

            /// <summary>
            /// The string is the class ID of the ActiveX control that this host creates.
            /// </summary>
            public PdfActiveXHost() : base("DB2189DF-ABF4-445A-A4E5-BF32F2CEA4D9")
            {
            }

            protected override void AttachInterfaces()
            {
                // OpenFile calls through this object, so it runs only after the control's
                // interfaces are attached.
                ocx = GetOcx();
            }

            public void OpenFile(string path)
            {
                // The control takes its licence once it exists, before it opens a file.
                ocx.GetType().InvokeMember("UnLockActiveX", BindingFlags.InvokeMethod, null, ocx, new object[] { LicenseKey, LicenseChecksum });
                ocx.GetType().InvokeMember("OpenFile", BindingFlags.InvokeMethod, null, ocx, new object[] { path, "" });
            }
        }

        internal static string LicenseKey = "LICENSE_KEY_PLACEHOLDER";
        internal static string LicenseChecksum = "LICENSE_CHECKSUM_PLACEHOLDER";
    }
}
