/*
 * Replaces characters that are not allowed in file names with underscores, while keeping a leading
 * drive prefix intact; a null name is returned unchanged.
 */
using System;
using SolreVan;

namespace SolreVan
{
    /************************************************************************/
    /* TUtilities															*/
    /* This class has member functions that are used by other classes,		*/
    /* but which are not really intended to be used directly by clients	*/
    /************************************************************************/
    class TUtilities
    {

        /****************************************************************/
        /* CleanupStringForIoAccess  									*/
        /* Takes a path string and replaces illegal characters with		*/
        /* an underscore												*/
        /* Parameters:													*/
        /* name:	A drive-directory-filename string 					*/
        /* Returns a cleaned up string									*/
        /****************************************************************/
        static public String CleanupStringForIoAccess(String name)
        {

            String s = name;
            if (name == null)
                return s;
            // A second character of ':' marks a drive prefix. It is cut off so its colon survives
            // and is restored at the end, so C:a/b?c becomes C:a_b_c.
            if (name.Length > 1 && name[1] == ':')
                s = name.Substring(2, name.Length - 2);
            // Backslash is not in the list, so directory separators are kept.
            s = s.Replace('/', '_');
            s = s.Replace(':', '_');
            s = s.Replace('*', '_');
            s = s.Replace('?', '_');
            s = s.Replace('"', '_');
            s = s.Replace('<', '_');
            s = s.Replace('>', '_');
            s = s.Replace('|', '_');
            if (name.Length > 1 && name[1] == ':')
                s = name.Substring(0, 2) + s;
            return s;
        }

    }

}
