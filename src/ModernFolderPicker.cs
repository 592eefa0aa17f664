/*
 * Shows the Windows common item dialog in folder-picking mode through COM interop and returns the
 * chosen folder's file-system path, or null when the user cancels. PickFolder creates the dialog
 * and adds the folder, file-system-only, path-must-exist and no-change-dir flags to its existing
 * options. It optionally sets a title and start folder, then shows the dialog modally over the
 * owner window. Every COM object and the native path string it obtains is released in the finally
 * block, whether the method returns, cancels or throws.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace D2RMMVanillaRefManager
{
    internal static partial class ModernFolderPicker
    {
        /// <summary>
        /// Show returns this HRESULT when the user dismisses the dialog, and PickFolder turns it
        /// into a null result instead of an exception.
        /// </summary>
        private const int CancelledHResult = unchecked((int)0x800704C7);
        /// <summary>
        /// Passed to GetDisplayName to ask for a file-system path rather than a shell display name.
        /// </summary>
        private const uint SigDnFileSystemPath = 0x80058000;

        [Flags]
        private enum FileOpenOptions : uint
        {
            NoChangeDir = 0x00000008,
            PickFolders = 0x00000020,
            ForceFileSystem = 0x00000040,
            PathMustExist = 0x00000800,
        }

        /// <summary>
        /// Method order must match the native vtable slot order, because COM calls go by position,
        /// not by name; reordering or dropping an entry would call the wrong native method.
        /// PreserveSig keeps HRESULTs as return values so cancel can be checked before anything
        /// throws.
        /// </summary>
        [ComImport]
        [Guid("D57C7288-D4AD-4768-BE02-9D969532D960")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            [PreserveSig] int SetFileTypes(uint fileTypeCount, IntPtr filterSpec);
            [PreserveSig] int SetFileTypeIndex(uint fileTypeIndex);
            [PreserveSig] int GetFileTypeIndex(out uint fileTypeIndex);
            [PreserveSig] int Advise(IntPtr events, out uint cookie);
            [PreserveSig] int Unadvise(uint cookie);
            [PreserveSig] int SetOptions(FileOpenOptions options);
            [PreserveSig] int GetOptions(out FileOpenOptions options);
            [PreserveSig] int SetDefaultFolder(IShellItem shellItem);
            [PreserveSig] int SetFolder(IShellItem shellItem);
            [PreserveSig] int GetFolder(out IShellItem shellItem);
            [PreserveSig] int GetCurrentSelection(out IShellItem shellItem);
            [PreserveSig] int SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            [PreserveSig] int GetFileName(out IntPtr name);
            [PreserveSig] int SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            [PreserveSig] int SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            [PreserveSig] int SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            [PreserveSig] int GetResult(out IShellItem shellItem);
            [PreserveSig] int AddPlace(IShellItem shellItem, int fileDialogAddPlaceLocation);
            [PreserveSig] int SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            [PreserveSig] int Close(int hResult);
            [PreserveSig] int SetClientGuid(ref Guid guid);
            [PreserveSig] int ClearClientData();
            [PreserveSig] int SetFilter(IntPtr filter);
            [PreserveSig] int GetResults(out IntPtr shellItemArray);
            [PreserveSig] int GetSelectedItems(out IntPtr shellItemArray);
        }

        /// <summary>
        /// Shell item methods in native vtable order; only GetDisplayName is called here.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            [PreserveSig] int BindToHandler(IntPtr bindContext, ref Guid handlerGuid, ref Guid interfaceGuid, out IntPtr interfacePointer);
            [PreserveSig] int GetParent(out IShellItem parent);
            [PreserveSig] int GetDisplayName(uint displayNameType, out IntPtr name);
            [PreserveSig] int GetAttributes(uint requestedAttributes, out uint attributes);
            [PreserveSig] int Compare(IShellItem shellItem, uint hint, out int order);
        }

        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception, so a path the shell
        /// cannot parse aborts PickFolder before the dialog appears.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        private static extern void SHCreateItemFromParsingName(
            [MarshalAs(UnmanagedType.LPWStr)] string path,
            IntPtr bindContext,
            ref Guid shellItemGuid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem shellItem);

        public static string PickFolder(IWin32Window owner, string title, string initialPath)
        {
            IFileOpenDialog dialog = null;
            IShellItem initialFolder = null;
            IShellItem selection = null;
            IntPtr displayNamePointer = IntPtr.Zero;

            try
            {
                dialog = (IFileOpenDialog)new FileOpenDialogComObject();
                // The current options are read and OR-ed with the new flags so that options the
                // dialog already has are kept.
                int hr = dialog.GetOptions(out FileOpenOptions options);
                Marshal.ThrowExceptionForHR(hr);
                hr = dialog.SetOptions(options | FileOpenOptions.PickFolders | FileOpenOptions.ForceFileSystem | FileOpenOptions.PathMustExist | FileOpenOptions.NoChangeDir);
                Marshal.ThrowExceptionForHR(hr);
                if (!string.IsNullOrEmpty(title))
                {
                    hr = dialog.SetTitle(title);
                    Marshal.ThrowExceptionForHR(hr);
                }
                // A blank or nonexistent initial path is skipped without error, and the dialog
                // opens at its own default folder.
                if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
                {
                    Guid shellItemGuid = typeof(IShellItem).GUID;
                    SHCreateItemFromParsingName(initialPath, IntPtr.Zero, ref shellItemGuid, out initialFolder);
                    hr = dialog.SetFolder(initialFolder);
                    Marshal.ThrowExceptionForHR(hr);
                }
                hr = dialog.Show(owner.Handle);
                // Cancel is tested before ThrowExceptionForHR, which would otherwise turn it into
                // an exception.
                if (hr == CancelledHResult)
                {
                    return null;
                }
                Marshal.ThrowExceptionForHR(hr);
                hr = dialog.GetResult(out selection);
                Marshal.ThrowExceptionForHR(hr);
                // The shell allocates this string with the COM task allocator; PtrToStringUni
                // copies it into a managed string, and the finally block frees the native copy
                // with FreeCoTaskMem.
                hr = selection.GetDisplayName(SigDnFileSystemPath, out displayNamePointer);
                Marshal.ThrowExceptionForHR(hr);
                return Marshal.PtrToStringUni(displayNamePointer);
            }
            finally
            {
                if (displayNamePointer != IntPtr.Zero) Marshal.FreeCoTaskMem(displayNamePointer);
                // Each release is null-checked, so a failure at any earlier step still frees
                // whatever was created before it.
                ReleaseComObject(selection);
                ReleaseComObject(initialFolder);
                ReleaseComObject(dialog);
            }
        }

        /// <summary>
        /// FinalReleaseComObject drops all wrapper references at once, so the native object is
        /// freed now rather than at garbage collection; null and non-COM values are ignored.
        /// </summary>
        private static void ReleaseComObject(object value)
        {
            if (value != null && Marshal.IsComObject(value))
            {
                Marshal.FinalReleaseComObject(value);
            }
        }
    }
}
