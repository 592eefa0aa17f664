using System.Runtime.InteropServices;

namespace D2RMMVanillaRefManager
{
    internal static partial class ModernFolderPicker
    {
        // The Windows shell's file-open dialog (CLSID_FileOpenDialog); PickFolder casts it to IFileOpenDialog.
        [ComImport]
        [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogComObject
        {
        }
    }
}
