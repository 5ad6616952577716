/*
 * Loads the icons and bitmaps embedded in the assembly. Each property opens the manifest stream
 * for its file name under one fixed prefix. It builds a new Icon or Bitmap on every read, so each
 * caller gets its own object.
 */
using System.Drawing;
using System.IO;

namespace ValleTra.Properties {
    
    internal class Resources {
        
        private static Stream Open(string name) {
            // GetManifestResourceStream returns null for a name that is not in the assembly.
            return typeof(Resources).Assembly.GetManifestResourceStream("ValleTra.Properties.Resources." + name);
        }
        
        internal static Icon infoFolderClosed {
            get { return new Icon(Open("infoFolderClosed.ico")); }
        }
        
        internal static Icon infoFolderOpen {
            get { return new Icon(Open("infoFolderOpen.ico")); }
        }
        
        internal static Icon none {
            get { return new Icon(Open("none.ico")); }
        }
        
        internal static Bitmap Copy {
            get { return new Bitmap(Open("Copy.bmp")); }
        }
        
        internal static Bitmap Paste {
            get { return new Bitmap(Open("Paste.bmp")); }
        }
        
        internal static Bitmap Delete {
            get { return new Bitmap(Open("Delete.bmp")); }
        }
        
        internal static Bitmap Rename {
            get { return new Bitmap(Open("Rename.bmp")); }
        }
    }
}
