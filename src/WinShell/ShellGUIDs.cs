/*
 * Holds the COM interface identifiers that Browser copies into a local and passes by ref as the
 * iid to calls like BindToObject, CreateViewObject and GetUIObjectOf, naming the interface each
 * call returns.
 */
using System;

namespace ValleTra.WinShell {
    public static class ShellGUIDs {
        /// <summary>
        /// A Guid cannot be const, so these are static readonly, and a readonly field cannot be
        /// passed by ref.
        /// </summary>
        public static readonly Guid IID_IShellView = new Guid("000214E3-0000-0000-C000-000000000046");
        public static readonly Guid IID_IShellFolder = new Guid("000214E6-0000-0000-C000-000000000046");
        public static readonly Guid IID_IDropTarget = new Guid("00000122-0000-0000-C000-000000000046");
        public static readonly Guid IID_IExtractIcon = new Guid("000214FA-0000-0000-C000-000000000046");
        public static readonly Guid IID_IContextMenu = new Guid("000214E4-0000-0000-C000-000000000046");
        public static readonly Guid IID_IContextMenu2 = new Guid("000214F4-0000-0000-C000-000000000046");
        public static readonly Guid IID_IContextMenu3 = new Guid("BCFCE0A0-EC17-11D0-8D10-00A0C90F2719");
        public static readonly Guid IID_IDataObject = new Guid("0000010E-0000-0000-C000-000000000046");
        public static readonly Guid IID_IQueryInfo = new Guid("00021500-0000-0000-C000-000000000046");
    }
}
