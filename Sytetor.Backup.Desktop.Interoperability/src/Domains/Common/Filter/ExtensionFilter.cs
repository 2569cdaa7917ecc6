/*
 * Tests an extension against the filter's list of suffixes, ignoring case. In WhiteList mode an
 * extension passes when any entry ends it. Every other mode rejects an extension in that case.
 */
using Sytetor.Backup.Desktop.Interoperability.Base.Filter;

namespace Sytetor.Backup.Desktop.Interoperability.Domains.Common.Filter;

public class ExtensionFilter : Filter<string[]>, IExtensionFilter
{
    public bool IsValid(string extension)
    {
        // In WhiteList mode an empty Value rejects every extension. In BlackList mode it accepts every
        // extension.
        if (Mode == FilterMode.WhiteList)
        {
            foreach (string exp in Value)
            {
                // This is a suffix match, so an entry "gz" also matches "TGZ".
                if (extension.EndsWith(exp, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        foreach (string exp in Value)
        {
            if (extension.EndsWith(exp, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return true;
    }
}
