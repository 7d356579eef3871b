using System.Runtime.InteropServices;

namespace XC2.Launcher.Host;

public sealed partial class WinHost
{
    // The shell's file-open dialog (CLSID_FileOpenDialog), used through IFileOpenDialog.
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7")]
    private class FileOpenDialogRCW { }
}
