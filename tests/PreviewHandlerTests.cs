/*
 * Tests the temporary-copy lifecycle of file-based controls and the registry round trip of
 * Register and Unregister. The first test loads a small file into a stub control and checks the
 * copy's extension and bytes. It then checks that Dispose deletes the copy and leaves the original
 * untouched. The second test registers the handler type, reads back each key and value written,
 * then unregisters and checks that they are gone. It writes machine-wide keys.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using SelvoNix.ManagedPreviewHandler;
using SelvoNix.PreviewHandlers;
using Xunit;

public class PreviewHandlerTests
{
    /// <summary>
    /// Exposes the copy that Load makes, so the test can inspect it before and after Dispose.
    /// </summary>
    private sealed class CopyingControl : FileBasedPreviewHandlerControl
    {
        public FileInfo Copy;

        public override void Load(FileInfo file)
        {
            Copy = MakeTemporaryCopy(file);
        }
    }

    [Fact]
    public void ViewerGetsATemporaryCopyThatDisposeDeletes()
    {
        // A random name keeps test runs from clashing in the temp folder.
        FileInfo original = new FileInfo(Path.GetTempPath() + Guid.NewGuid() + ".pdf");
        // Fixed bytes, compared byte for byte with both the copy and the original.
        byte[] bytes = { 37, 80, 68, 70 };
        File.WriteAllBytes(original.FullName, bytes);
        CopyingControl control = new CopyingControl();
        control.Load(original);
        Assert.Equal(".pdf", control.Copy.Extension);
        Assert.Equal(bytes, File.ReadAllBytes(control.Copy.FullName));
        control.Dispose();
        // The FileInfo still holds the deleted copy's path, so it can be checked for existence.
        Assert.False(File.Exists(control.Copy.FullName));
        Assert.Equal(bytes, File.ReadAllBytes(original.FullName));
        original.Delete();
    }

    [Fact]
    public void RegisterAndUnregisterThePdfPreviewHandler()
    {
        PreviewHandlerAttribute handler = typeof(FoxitPdfPreviewHandler).GetCustomAttribute<PreviewHandlerAttribute>();
        // Must equal the handler type's GUID in the braced "B" form that Register writes.
        string clsid = "{32a6a30d-c68e-4f7a-aa4c-2fa9011b0717}", appId = @"AppID\" + handler.AppId;
        string shellex = @".pdf\shellex\{8895b1c6-b41f-4c1c-a562-0d564250836f}";
        string handlers = @"HKEY_LOCAL_MACHINE\Software\Microsoft\Windows\CurrentVersion\PreviewHandlers";
        PreviewHandler.Register(typeof(FoxitPdfPreviewHandler));
        Assert.Equal(clsid, Registry.ClassesRoot.OpenSubKey(shellex).GetValue(null));
        Assert.Equal(handler.AppId, Registry.ClassesRoot.OpenSubKey(@"CLSID\" + clsid).GetValue("AppID"));
        Assert.Equal(handler.Name, Registry.GetValue(handlers, clsid, null));
        RegistryKey surrogate = Registry.ClassesRoot.OpenSubKey(appId);
        Assert.Equal(RegistryValueKind.ExpandString, surrogate.GetValueKind("DllSurrogate"));
        // DoNotExpandEnvironmentNames reads the raw text, which shows the variable was stored
        // unexpanded.
        Assert.Equal(@"%SystemRoot%\system32\prevhost.exe", surrogate.GetValue("DllSurrogate", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
        PreviewHandler.Unregister(typeof(FoxitPdfPreviewHandler));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(shellex));
        Assert.Null(Registry.ClassesRoot.OpenSubKey(appId));
        Assert.Null(Registry.GetValue(handlers, clsid, null));
    }
}
