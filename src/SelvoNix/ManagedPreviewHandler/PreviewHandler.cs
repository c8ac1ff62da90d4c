/*
 * Gives managed code the shell's preview-handler COM contract. The host passes a parent window and
 * bounds through SetWindow or SetRect, and these are stored even before any control exists.
 * DoPreview disposes any earlier control, creates a fresh one, parents and sizes it to the stored
 * bounds, loads content into it and shows it. The file-based subclasses add a path given through
 * Initialize, and a control that deletes its temporary copies of the file on Dispose. Register and
 * Unregister run at COM registration and write or remove keys driven by the class's
 * PreviewHandlerAttribute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace SelvoNix.ManagedPreviewHandler
{
    /// <summary>
    /// Edges in pixels; SetRect derives the width as right minus left and the height as bottom
    /// minus top.
    /// </summary>
    public struct RECT
    {
        public int left, top, right, bottom;
    }

    /// <summary>
    /// Members of these IUnknown interfaces are declared in vtable order, so reordering them would
    /// send native calls to the wrong method.
    /// </summary>
    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr phwnd);
        /// <summary>
        /// PreserveSig hands the HRESULT back as an int instead of raising an exception, so S_FALSE
        /// reaches the host as a normal result.
        /// </summary>
        [PreserveSig] int TranslateAccelerator(IntPtr pmsg);
    }

    [ComImport, Guid("b7d14566-0509-4cce-a71f-0a554233bd9b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInitializeWithFile
    {
        void Initialize([MarshalAs(UnmanagedType.LPWStr)] string pszFilePath, uint grfMode);
    }

    [ComImport, Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IObjectWithSite
    {
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IOleWindow
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    /// <summary>
    /// Register and Unregister read this from the handler type; Extension becomes a key under
    /// HKEY_CLASSES_ROOT, for example ".pdf" in the tests.
    /// </summary>
    public sealed class PreviewHandlerAttribute : Attribute
    {
        public readonly string Name, Extension, AppId;

        public PreviewHandlerAttribute(string name, string extension, string appId)
        {
            Name = name;
            Extension = extension;
            AppId = appId;
        }
    }

    public abstract class PreviewHandler : IPreviewHandler, IObjectWithSite, IOleWindow
    {
        private const string HandlersKey = @"Software\Microsoft\Windows\CurrentVersion\PreviewHandlers";
        /// <summary>
        /// Null until DoPreview runs and again after Unload; SetRect and SetFocus check for this.
        /// </summary>
        private PreviewHandlerControl control;
        private IntPtr parent;
        /// <summary>
        /// Kept so that a control created later by DoPreview can be placed where the last SetWindow
        /// or SetRect asked.
        /// </summary>
        private RECT bounds;
        private object site;

        protected abstract PreviewHandlerControl CreatePreviewHandlerControl();

        protected abstract void Load(PreviewHandlerControl control);

        /// <summary>
        /// Reuses SetRect so that an existing control is reparented to the new window as well as
        /// resized.
        /// </summary>
        public void SetWindow(IntPtr hwnd, ref RECT rect)
        {
            parent = hwnd;
            SetRect(ref rect);
        }

        public void SetRect(ref RECT rect)
        {
            bounds = rect;
            // Before the first DoPreview there is nothing to move; the stored bounds are applied
            // later.
            if (control == null)
                return;
            // Its handle exists before anything is loaded into it.
            SetParent(control.Handle, parent);
            // For example, left 10 and right 110 give a width of 100.
            control.SetBounds(bounds.left, bounds.top, bounds.right - bounds.left, bounds.bottom - bounds.top);
        }

        public void DoPreview()
        {
            // Unloading first means a repeated DoPreview disposes the old control, along with any
            // temporary copies it made.
            Unload();
            control = CreatePreviewHandlerControl();
            // Parents and sizes the new control to the stored bounds before Load runs.
            SetRect(ref bounds);
            Load(control);
            control.Show();
        }

        public void Unload()
        {
            control?.Dispose();
            control = null;
        }

        public void SetFocus()
        {
            control?.Focus();
        }

        public void QueryFocus(out IntPtr phwnd)
        {
            phwnd = GetFocus();
        }

        public int TranslateAccelerator(IntPtr pmsg)
        {
            // No keys are handled here, so every message is returned to the host.
            return 1; // S_FALSE
        }

        public void SetSite(object pUnkSite)
        {
            site = pUnkSite;
        }

        public void GetSite(ref Guid riid, out object ppvSite)
        {
            ppvSite = site;
        }

        public void GetWindow(out IntPtr phwnd)
        {
            phwnd = control.Handle;
        }

        public void ContextSensitiveHelp(bool fEnterMode)
        {
            throw new NotImplementedException();
        }

        [ComRegisterFunction]
        public static void Register(Type type)
        {
            PreviewHandlerAttribute handler = type.GetCustomAttribute<PreviewHandlerAttribute>();
            // The "B" format wraps the GUID in braces, the form the registry keys use.
            string clsid = type.GUID.ToString("B");
            // For a ".pdf" extension this is .pdf\shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f},
            // whose default value is the handler's CLSID.
            using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(handler.Extension + @"\shellex\" + typeof(IPreviewHandler).GUID.ToString("B")))
                key.SetValue(null, clsid);
            Registry.SetValue(@"HKEY_CLASSES_ROOT\CLSID\" + clsid, "AppID", handler.AppId);
            // Points the AppID at prevhost.exe as the surrogate process. ExpandString lets readers
            // expand %SystemRoot% when they read it.
            Registry.SetValue(@"HKEY_CLASSES_ROOT\AppID\" + handler.AppId, "DllSurrogate", @"%SystemRoot%\system32\prevhost.exe", RegistryValueKind.ExpandString);
            // Lists the CLSID with the handler's display name under the machine-wide handlers key.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + HandlersKey, clsid, handler.Name);
        }

        // RegAsm removes the CLSID key itself.
        [ComUnregisterFunction]
        public static void Unregister(Type type)
        {
            PreviewHandlerAttribute handler = type.GetCustomAttribute<PreviewHandlerAttribute>();
            string clsid = type.GUID.ToString("B");
            // Passing false means a missing key does not throw, so unregistering twice or after a
            // partial registration still completes.
            Registry.ClassesRoot.DeleteSubKeyTree(handler.Extension + @"\shellex\" + typeof(IPreviewHandler).GUID.ToString("B"), false);
            Registry.ClassesRoot.DeleteSubKeyTree(@"AppID\" + handler.AppId, false);
            // OpenSubKey returns null when the key is absent, and the ?. then skips the delete.
            Registry.LocalMachine.OpenSubKey(HandlersKey, true)?.DeleteValue(clsid, false);
        }

        [DllImport("user32.dll")]
        private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus();
    }

    public abstract class FileBasedPreviewHandler : PreviewHandler, IInitializeWithFile
    {
        /// <summary>
        /// Set by Initialize and read by Load during DoPreview, so Initialize has to come first.
        /// </summary>
        private string path;

        public void Initialize(string pszFilePath, uint grfMode)
        {
            path = pszFilePath;
        }

        /// <summary>
        /// The cast requires CreatePreviewHandlerControl to return a
        /// FileBasedPreviewHandlerControl.
        /// </summary>
        protected override void Load(PreviewHandlerControl control)
        {
            ((FileBasedPreviewHandlerControl)control).Load(new FileInfo(path));
        }
    }

    // A ContainerControl, since AxHost wants a container above it.
    public abstract class PreviewHandlerControl : ContainerControl
    {
    }

    /// <summary>
    /// Subclasses implement Load and can call MakeTemporaryCopy so that the viewer opens a copy
    /// instead of the user's file.
    /// </summary>
    public abstract class FileBasedPreviewHandlerControl : PreviewHandlerControl
    {
        /// <summary>
        /// Each copy made through MakeTemporaryCopy is added here and deleted in Dispose.
        /// </summary>
        private readonly List<FileInfo> temporaryCopies = new List<FileInfo>();

        public abstract void Load(FileInfo file);

        protected FileInfo MakeTemporaryCopy(FileInfo file)
        {
            // The GUID makes the name unique in the temp folder. The original extension is kept,
            // so ".pdf" stays ".pdf".
            FileInfo copy = file.CopyTo(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + file.Extension));
            temporaryCopies.Add(copy);
            return copy;
        }

        protected override void Dispose(bool disposing)
        {
            // The viewer, a child, lets go of the copies first.
            base.Dispose(disposing);
            foreach (FileInfo copy in temporaryCopies)
                copy.Delete();
        }
    }
}
