/*
 * Runs a handler inside a plain form to view a file by hand. The path from the first argument is
 * passed before the form is shown, and the preview is unloaded when the form closes.
 */
using System;
using System.Windows.Forms;
using SelvoNix.ManagedPreviewHandler;
using SelvoNix.PreviewHandlers;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form pane = new Form();
        FoxitPdfPreviewHandler handler = new FoxitPdfPreviewHandler();
        handler.Initialize(args[0], 0);
        pane.Shown += delegate
        {
            // The rect is in client coordinates, so left and top stay zero and right and bottom
            // are the width and height.
            RECT rect = new RECT { right = pane.ClientSize.Width, bottom = pane.ClientSize.Height };
            handler.SetWindow(pane.Handle, ref rect);
            handler.DoPreview();
        };
        pane.FormClosed += delegate { handler.Unload(); };
        Application.Run(pane);
    }
}
