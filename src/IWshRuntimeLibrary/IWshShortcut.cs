/*
 * Declares a COM interface for the Windows Script Host shortcut object that lists only the members
 * the launcher sets, with placeholders that keep the slots of the others, so shortcuts can be
 * created by casting the result of CreateShortcut instead of referencing a full interop assembly.
 */
namespace IWshRuntimeLibrary
{
    using System.Runtime.InteropServices;
    using System.Reflection;

    /// <summary>
    /// TypeIdentifier with this Guid lets the runtime treat the interface as equivalent to the
    /// scripting host's own, which the cast of CreateShortcut's result depends on.
    /// </summary>
    [TypeIdentifier, DefaultMember("FullName"), Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [ComImport()]
    public interface IWshShortcut
    {
        /// <summary>
        /// Each _VtblGapN_C member holds the place of C vtable slots of the members left out
        /// here (this one FullName), so every listed member calls its own COM method.
        /// </summary>
        void _VtblGap1_1();

        /// <summary>
        /// Each dispatch id has to match the one the COM object exposes, and the strings are
        /// marshalled as BSTRs in both directions.
        /// </summary>
        [DispId(1000)]
        string Arguments
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1000)]
            get;
            [DispId(1000)]
            [param: MarshalAs(UnmanagedType.BStr)]
            [param: In()]
            set;
        }

        [DispId(1001)]
        string Description
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1001)]
            get;
            [DispId(1001)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        // Hotkey, IconLocation and RelativePath.
        void _VtblGap2_5();

        [DispId(1005)]
        string TargetPath
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1005)]
            get;
            [DispId(1005)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        // WindowStyle.
        void _VtblGap3_2();

        [DispId(1007)]
        string WorkingDirectory
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [DispId(1007)]
            get;
            [param: In()]
            [DispId(1007)]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }

        // Load.
        void _VtblGap4_1();

        /// <summary>
        /// The property setters only change the object in memory, and nothing is written to the
        /// .lnk file until Save is called.
        /// </summary>
        [DispId(2001)]
        void Save();
    }
}
