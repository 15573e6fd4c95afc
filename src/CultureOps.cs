using System.Globalization;

namespace Analyzer
{
    class CultureOps
    {
        internal static CultureInfo LocalCulture
        {
            get { return CultureInfo.CurrentCulture; }
        }
    }
}
