/*
 * Declares a nested partial LicenseInfo class whose public constructor does nothing.
 */
using System.Runtime.CompilerServices;

public partial class ThisAssembly
{
    public partial class LicenseInfo
    {
        public LicenseInfo ()
        {

        }
    }
}
