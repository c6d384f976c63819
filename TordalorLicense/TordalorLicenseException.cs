using System;

namespace TordalorLicense
{
    public class TordalorLicenseException : Exception
    {
        public TordalorLicenseException(string message)
            : base(message)
        {
        }
    }
}
